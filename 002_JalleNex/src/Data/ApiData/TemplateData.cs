using System.Collections.Generic;

namespace JalleNex.Data.ApiData
{
    /// <summary>The campaign's message template; TestSendTokens fill the tokens of test messages.</summary>
    public class TemplateData
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<RecipientData.CustomToken> TestSendTokens { get; set; } = new List<RecipientData.CustomToken>();
    }
}
