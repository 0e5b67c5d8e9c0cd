namespace ixvobex
{
    public class RCDbCleaner
    {
    }
}
