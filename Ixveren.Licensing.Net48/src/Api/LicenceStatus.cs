using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Ixveren.Licensing.Net48.Api;

[GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum LicenceStatus
{
    [EnumMember(Value = "active")]
    Active = 0,

    [EnumMember(Value = "expiring")]
    Expiring = 1,

    [EnumMember(Value = "expired")]
    Expired = 2,
}
