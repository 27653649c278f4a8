/*
 * Declares the JSON shapes of two licensing API messages, read and written with Newtonsoft.Json.
 * ProductPeriod holds a product, its validity window and its licence status.
 * UpgradeRequiredProblem extends Problem with the minimum client version and an optional download
 * link. Members marked Required.Always must be present and non-null in incoming JSON, or
 * deserialization throws. Required.Default members such as validTo and downloadUrl may be missing.
 * JSON members that match no property are kept in AdditionalProperties.
 */
#pragma warning disable // Disable all warnings

namespace Ixveren.Licensing.Net48.Api
{
    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ProductPeriod 
    {
        /// <summary>
        /// Backing store for AdditionalProperties. While it is null, the getter replaces it with a
        /// new empty dictionary, so reading the property never yields null, even after null has
        /// been assigned.
        /// </summary>
        private global::System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        /// <summary>
        /// The software (product) the period applies to.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("softwareId", Required = global::Newtonsoft.Json.Required.Always, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public int SoftwareId { get; set; }
        
        /// <summary>
        /// Required.Always rejects a missing or null name, but AllowEmptyStrings lets an empty
        /// string through.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("softwareName", Required = global::Newtonsoft.Json.Required.Always, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string SoftwareName { get; set; }
        
        /// <summary>
        /// The date text is handled by DateFormatConverter rather than the serializer's default
        /// date handling.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("validFrom", Required = global::Newtonsoft.Json.Required.Always, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [global::Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset ValidFrom { get; set; }
        
        /// <summary>
        /// Null when the JSON has no validTo. NullValueHandling.Ignore also leaves the member out
        /// of serialized output while it is null.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("validTo", Required = global::Newtonsoft.Json.Required.Default, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        [global::Newtonsoft.Json.JsonConverter(typeof(DateFormatConverter))]
        public System.DateTimeOffset? ValidTo { get; set; }
        
        /// <summary>
        /// StringEnumConverter writes the enum member's name and parses names back, instead of
        /// using the numeric value.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("status", Required = global::Newtonsoft.Json.Required.Always, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [global::Newtonsoft.Json.JsonConverter(typeof(global::Newtonsoft.Json.Converters.StringEnumConverter))]
        public Ixveren.Licensing.Net48.Api.LicenceStatus Status { get; set; }
        
        /// <summary>
        /// Newtonsoft fills this dictionary with unmatched JSON members when reading, and writes
        /// its entries back out as top-level members when serializing.
        /// </summary>
        [global::Newtonsoft.Json.JsonExtensionData]
        public global::System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new global::System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }



    }


    /// <summary>
    /// Problem document for a client that is too old. MinVersion is required, while DownloadUrl may
    /// be absent.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
    public class UpgradeRequiredProblem : Ixveren.Licensing.Net48.Api.Problem 
    {
        /// <summary>
        /// Minimum supported client version.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("minVersion", Required = global::Newtonsoft.Json.Required.Always, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        public string MinVersion { get; set; }
        
        /// <summary>
        /// Where to obtain a supporting build.
        /// </summary>
        [global::Newtonsoft.Json.JsonProperty("downloadUrl", Required = global::Newtonsoft.Json.Required.Default, NullValueHandling = global::Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Uri DownloadUrl { get; set; }
    }

}

#pragma warning restore  // Enable all warnings
