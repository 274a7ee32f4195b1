namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// This is used to conform to the SCIM error response format.
    /// </summary>
    public class ScimError
    {
        public ScimError(string status, string detail, string scimType = null)
        {
            // The schema URN is fixed, so every error body identifies itself as a SCIM 2.0 error
            // message.
            schemas = new string[] { "urn:ietf:params:scim:api:messages:2.0:Error" };
            this.scimType = scimType;
            this.detail = detail;
            this.status = status;
        }
        public string[] schemas { get; private set; }
        public string scimType { get; private set; }
        public string detail { get; private set; }
        public string status { get; private set; }
    }
}
