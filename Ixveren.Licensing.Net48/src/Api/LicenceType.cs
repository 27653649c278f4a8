using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Ixveren.Licensing.Net48.Api;

[GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
public enum LicenceType
{
    [EnumMember(Value = "subscription")]
    Subscription = 0,

    [EnumMember(Value = "perpetual")]
    Perpetual = 1,

    [EnumMember(Value = "demo")]
    Demo = 2,

    [EnumMember(Value = "student")]
    Student = 3,
}
