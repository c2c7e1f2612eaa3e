/*
 * Holds a segment's display name and code; AiDataManager builds one only when both are non-empty
 * in a reply.
 */
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public class AiSegment
    {
        public string Name { get; set; }
        public string Code { get; set; }

        public AiSegment(string name, string code)
        {
            Name = name;
            Code = code;
        }
    }
}
