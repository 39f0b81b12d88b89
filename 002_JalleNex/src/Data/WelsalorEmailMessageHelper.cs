/*
 * Converts a Microsoft Graph Message into the app's WelsalorEmailMessage model. Missing strings
 * become empty strings, missing sizes and flags become zero and false, and missing importance
 * becomes Normal. CreateFromMicrosoftMessage builds the model and hands recipients, importance and
 * attachments to the helpers below. Recipient and attachment lists drop null entries instead of
 * failing.
 */
using System.Collections.Generic;
using Welsalor.Models;
using Microsoft.Graph.Models;

namespace JalleNex.Data;

public class WelsalorEmailMessageHelper
{
    /// <summary>
    /// Never throws: any exception raised while building the model is swallowed and the caller gets
    /// null.
    /// </summary>
    public static WelsalorEmailMessage? CreateFromMicrosoftMessage(Message message)
    {
        try
        {
            return new WelsalorEmailMessage
            {
                ExternalId = message.Id ?? "",
                Body = message.Body?.Content ?? "",
                IsHtml = message.Body?.ContentType == BodyType.Html,
                BodyPreview = message.BodyPreview?? "",
                Priority = ParseImportance(message.Importance),
                ConversationId = message.ConversationId ?? "",
                Subject = message.Subject ?? "",
                FromAddress = CreateFromRecipient(message.From),
                SenderAddress = CreateFromRecipient(message.Sender),
                ToAddresses = CreateFromRecipients(message.ToRecipients),
                CcAddresses = CreateFromRecipients(message.CcRecipients),
                BccAddresses = CreateFromRecipients(message.BccRecipients),
                ReplyToAddresses = CreateFromRecipients(message.ReplyTo),
                ReceivedDateTimeUtc = message.ReceivedDateTime?.UtcDateTime,
                SentDateTimeUtc = message.SentDateTime?.UtcDateTime,
                Attachments = ConvertAttachments(message.Attachments)
            };
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Always returns a list, empty for a null or empty input, so Attachments on the model is never
    /// null. ContentType is copied as is and may be null.
    /// </summary>
    private static List<WelsalorEmailMessageAttachment> ConvertAttachments(List<Attachment> attachments)
    {
        List<WelsalorEmailMessageAttachment> lst = new List<WelsalorEmailMessageAttachment>();
        if (attachments is null || attachments.Count == 0)
        {
            return lst;
        }
        
        
        foreach (var attachment in attachments)
        {
            if (attachment == null)
            {
                continue;
            }

            lst.Add(new WelsalorEmailMessageAttachment
            {
                Name = attachment.Name ?? "",
                ContentType = attachment.ContentType,
                ExternalId = attachment.Id ?? "",
                Size = attachment.Size ?? 0,
                IsInline = attachment.IsInline ?? false
            });
        }
        return lst;
    }
    
    /// <summary>
    /// Maps Graph importance one to one. Null, or any value other than Low, Normal or High, falls
    /// back to Normal.
    /// </summary>
    private static WelsalorEmailMessagePriority ParseImportance(Importance? messageImportance)
    {
        if (messageImportance != null)
        {
            switch (messageImportance.Value)
            {
                case Importance.Low:
                    return WelsalorEmailMessagePriority.Low;
                case Importance.Normal:
                    return WelsalorEmailMessagePriority.Normal;
                case Importance.High:
                    return WelsalorEmailMessagePriority.High;
            }
        }

        return WelsalorEmailMessagePriority.Normal;
    }

    /// <summary>
    /// Returns null when the recipient or its EmailAddress is missing, so FromAddress and
    /// SenderAddress can be null. A present address with a missing name or address gets empty
    /// strings instead.
    /// </summary>
    public static WelsalorEmailAddress? CreateFromRecipient(Recipient? recipient)
    {
        
        if (recipient == null || recipient.EmailAddress == null)
        {
            return null;
        }
        
        return new WelsalorEmailAddress
        {
            Name = recipient.EmailAddress?.Name ?? "",
            Email = recipient.EmailAddress?.Address ?? ""
        };
    }
    
    /// <summary>
    /// Null input gives an empty list. Null entries and entries without an EmailAddress are
    /// skipped, so three recipients with one null yield two addresses.
    /// </summary>
    public static List<WelsalorEmailAddress> CreateFromRecipients(List<Recipient?>? recipients)
    {
        List<WelsalorEmailAddress> lst = new List<WelsalorEmailAddress>();

        if (recipients == null)
        {
            return lst;
        }
        
        foreach (var recipient in recipients)
        {
            if (recipient == null)
            {
                continue;
            }
            var adr = CreateFromRecipient(recipient);
            if (adr != null)
            {
                lst.Add(adr);    
            }
            
        }

        return lst;
    }
}
