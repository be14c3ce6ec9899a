// Stand-in for System.Net.Http.Formatting, which no package registry here serves with this
// member (5.2.x lacks it). It holds only what the web app sets at start: the switch, which
// nothing here reads.
namespace System.Net.Http.Formatting
{
    public class MediaTypeFormatter
    {
        public static bool SkipStreamLimitChecks { get; set; }
    }
}
