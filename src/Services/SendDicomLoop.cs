/*
 * Declares an empty class that has no members and no behaviour.
 */
using Newtonsoft.Json;
using RestSharp;

namespace SmartReferPACS.Services
{
    public class SendDicomLoop
    {
    }
}
