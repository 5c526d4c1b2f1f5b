// Stand-in for the maker's logging framework: the JSON serializer handed to the remote log service.
using Netsmart.Essentials.Interfaces;
using Newtonsoft.Json;

namespace Netsmart.Essentials.Interfaces
{
    public interface ISerializer
    {
        string Serialize(object value);
    }
}

namespace Netsmart.Essentials.Rigging
{
    public class Serializer : ISerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
