using System.Collections.Generic;

namespace JalleNex.Data.ApiData
{
    /// <summary>
    /// One campaign recipient. Each token's value replaces "[Key]" in the subject and body of the
    /// message sent to this recipient.
    /// </summary>
    public class RecipientData
    {
        public string Guid { get; set; }
        public string Email { get; set; }
        public List<CustomToken> Tokens { get; set; } = new List<CustomToken>();

        public class CustomToken
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}
