using System;
using System.Collections.Generic;
using Xunit;

namespace ixvobex.Tests
{
    public partial class DataTests
    {
        /// <summary>
        /// A journal filter the user adds in the events tree is kept with the settings
        /// (pack_to_xml) and read back when they load (the XML constructor), selected as it was.
        /// </summary>
        [Fact]
        public void Events_UserFilterWithAmpersand_ReloadsSelected()
        {
            const string name = "Ошибки & предупреждения";
            RCConditionItem errors = new RCConditionItem(RCConditionItem.EnConditionType.EF_CONDITION_EVT_CATEGORY);
            errors.int_val = 1;
            errors.is_event_filter = true;

            RCFilter filter = RCFilter.get_default_evt_filter();
            Assert.True(filter.add_new_user_filter(new RCEvtUserFilter(new List<RCConditionItem> { errors }, name)));
            Assert.True(filter.set_user_filter_selected(name, true));

            RCFilter back = new RCFilter(filter.pack_to_xml());
            string[] names;
            List<string> selected;
            back.enum_filter_names_n_ids(out names, out selected);
            Assert.Contains(name, names);
            Assert.Equal(new List<string> { name }, selected);
        }
    }
}
