namespace ixvobex
{
    /// <summary>
    /// Позиции процедур в RCRuleOperationBase.op_names.
    /// RULE_OP_CALL_MAIL_SEND - позиция за последней процедурой: процедуры отправки почты в списке
    /// нет, так что правило с ней не встречается.
    /// </summary>
    public enum RCRuleOperations
    {
        RULE_OP_ACCEPT_EPVV_IN_2016_VPBR = 43,     // EPVV_IN
        RULE_OP_CALL_MAIL_SEND = 60
    }
}
