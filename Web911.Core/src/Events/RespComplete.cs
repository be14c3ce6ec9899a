/*
 * Pairs a response object with a string naming its type.
 */
namespace Web911.Core.Events
{
    public class RespComplete
    {
        public object resp;
        public string respType;
    }
}
