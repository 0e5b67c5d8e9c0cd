using Xunit;

namespace ixvobex.Tests
{
    public partial class RuleEngineTests
    {
        /// <summary>
        /// The AZV incoming step keeps both of its boxes ("Тестовый поток", "Потоковая дешифрация")
        /// when its rule is saved and read back.
        /// </summary>
        [Fact]
        public void CbAzvIn_SavedRule_KeepsTestFlowAndStreamDecryption()
        {
            RCRuleOperationBase op = Op("CB_AZV_IN", M("in\\*.xml"), M("req\\<RES_NAME>.<RES_EXT>"), "ab");
            // both boxes ticked, as the editor's save_from_controls_childs sets them
            op.load_from_xml(op.pack_to_xml().Replace("</RCRuleOperationCbAzvIn>",
                "<is_test_flow>True</is_test_flow><api_decr>True</api_decr></RCRuleOperationCbAzvIn>"));
            SaveRule(op);

            RCRuleOpBox[] ops;
            LoadInRules()[0].get_op_list(out ops);
            string xml = ops[0].get_op_descr().pack_to_xml();
            Assert.Contains("<is_test_flow>True</is_test_flow>", xml);
            Assert.Contains("<api_decr>True</api_decr>", xml);
        }
    }
}
