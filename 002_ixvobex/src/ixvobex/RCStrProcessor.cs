namespace ixvobex
{
    public class RCStrProcessor
    {
    }
}
