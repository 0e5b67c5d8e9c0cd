/*
 * Wraps one named filter that hands its SQL predicate, date check and XML to either an
 * RC1459UserFilter or an RCIODirectionFilter. Filters built from a bare name are system filters,
 * while those built from an XML node are user filters that RCMFilter.pack_to_xml writes back.
 */
using System;
using System.Xml;

namespace ixvobex
{
    public class RCMUserFilter
    {
        private string name;
        private bool is_sys_filter = false; 
        private RC1459UserFilter filter_1459 = null;
        private RCIODirectionFilter filter_io_dir = null; 

        /// <summary>
        /// Name-only constructor, which marks the filter as a system filter: the RCCommon built
        /// from the name is kept if it converts to RCIODirectionFilter, and otherwise an
        /// RC1459UserFilter is made from the name.
        /// </summary>
        public RCMUserFilter(string _name)
        {

            name = _name;
            is_sys_filter = true; 

            RCCommon common_filt = new RCCommon(name);
            RCIODirectionFilter iodir_filt = common_filt as RCIODirectionFilter;

            if (iodir_filt != null)
            {
                filter_io_dir = iodir_filt; 
            }
            else
            {
                filter_1459 = new RC1459UserFilter(name);
            }
          
        }

        public bool get_is_system_filter_assigned()
        {
            return this.is_sys_filter;
        }

        public bool get_is_system()
        {
            return is_sys_filter; 
        }

        /// <summary>
        /// Returns the direction filter's predicate if one is set, otherwise the RC1459 predicate,
        /// otherwise an empty string.
        /// </summary>
        public string get_sql_predicat()
        {
            string ret_val = "";

            if (filter_1459 != null)
                ret_val = filter_1459.get_sql_predicat();

            if (filter_io_dir != null)
                ret_val = filter_io_dir.get_sql_predicat();

            return ret_val;
        }
        
        /// <summary>
        /// The RC1459 part is rebuilt from the name, and the direction part from its last user
        /// filter id.
        /// </summary>
        public RCMUserFilter(RCMUserFilter other)
        {

            name = other.name;
            this.is_sys_filter = other.is_sys_filter; 

            if (other.filter_1459 != null)
            {
                this.filter_1459 =new RC1459UserFilter(name);
            }
            else
            {
                this.filter_1459 = null; 
            }


     
            if (other.filter_io_dir != null)
            {
                this.filter_io_dir = new RCIODirectionFilter(other.filter_io_dir.get_last_userfilter_id());
            }
            else
            {
                this.filter_io_dir = null;
            }
            

        }

        /// <summary>
        /// Requires a filter_name child, because SelectSingleNode returns null without one and the
        /// next line then throws. The name "$(io_dir)" makes a direction filter from that child
        /// node; any other name makes an RC1459UserFilter.
        /// </summary>
        public RCMUserFilter(XmlNode user_filt_node)
        {
            user_filt_node = user_filt_node.SelectSingleNode("filter_name");
            name = user_filt_node.InnerText.Trim();
            is_sys_filter = false; 

            RCCommon common_filt = null;

            if (name == "$(io_dir)")
            {
                common_filt = new RCIODirectionFilter(user_filt_node, user_filt_node.OuterXml);
                this.filter_io_dir = common_filt as RCIODirectionFilter;
                return;
            }
            else
            {                
                common_filt = new RC1459UserFilter(name);
                this.filter_1459 = common_filt as RC1459UserFilter;
                if (this.filter_1459 == null)
                {
                    throw new Exception("архитектурная ошибка"); 
                }
                return;
            }


        
        }

        public string get_filter_name()
        {
            return name;
        }

        /// <summary>
        /// A filter with neither inner part counts as not a date filter.
        /// </summary>
        public bool is_date_filter()
        {
            if (this.filter_1459 != null)
                return this.filter_1459.is_date_filter();
            if (this.filter_io_dir != null)
                return this.filter_io_dir.is_date_filter(); 

            return false; 
        }

        /// <summary>
        /// Returns the XML of whichever inner filter is set, or an empty string when neither is.
        /// </summary>
        public string pack_to_xml()
        {

            if (filter_1459 != null)
                return filter_1459.pack_to_xml();

            if (filter_io_dir != null)
                return filter_io_dir.pack_to_xml();

            return "";
        }

      
    }
}
