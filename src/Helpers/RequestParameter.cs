using Newtonsoft.Json.Linq;

namespace Syromex.UpgradeWrap.Helpers
{
    /// <summary>
    /// One parameter of a service request; unless Post, it goes in the query string.
    /// </summary>
    public class RequestParameter : JProperty
    {
        public RequestParameter(string name, object value)
            : base(name, value)
        {
        }

        public virtual bool Post { get { return false; } }

        public bool IsEmpty { get { return string.IsNullOrEmpty(Value.ToString()); } }
    }

    /// <summary>
    /// A file posted with the request.
    /// </summary>
    public class RequestFileParameter : RequestParameter
    {
        public RequestFileParameter(string name, string filePath)
            : base(name, filePath)
        {
        }

        public override bool Post { get { return true; } }
    }
}
