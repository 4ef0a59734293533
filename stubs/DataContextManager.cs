// Stand-in for the maker's VALRELIO.Runtime.Common.Context: outside the maker's platform there is no
// request context, so callers take the thread's culture.
namespace VALRELIO.Runtime.Common.Context
{
    public class RequestContextInfo
    {
        public int ClientLangID { get; set; }
    }

    public static class DataContextManager
    {
        public static RequestContextInfo RequestContext
        {
            get { return null; }
        }
    }
}
