/*
 * GetInfo request whose Resource is read from JSON as the string "info" or "authenticationheader"
 * through the string enum converter and EnumMember names.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.Carerix.RUS2015.Support
{
    public class CarerixGetInfo
    {
        public CarerixGetInfoResource Resource { get; set; }
    }


    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum CarerixGetInfoResource
    {
        [EnumMember(Value = "info")]
        Info = 0,

        [EnumMember(Value = "authenticationheader")]
        AuthenticationHeader = 1,

    }
}
