namespace ixvobex
{
    public class RCFnsConfig
    {
    }
}
