// Stand-in for Outlook's Attachments and Attachment (Microsoft.Office.Interop.Outlook PIA): the
// parts of a mail's .eml that are not its text or HTML body (files, inline images, attached mails).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> attachments;

        internal Attachments(List<Attachment> attachments)
        {
            this.attachments = attachments;
        }

        public int Count => this.attachments.Count;

        /// <summary>1-based, as in Outlook.</summary>
        public Attachment this[object Index] => this.attachments[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return this.attachments.GetEnumerator();
        }
    }

    public class Attachment : IPropertySource
    {
        private readonly MailItem mail;
        private readonly MimeEntity entity;
        private byte[] content;

        internal Attachment(MailItem mail, MimeEntity entity, int index)
        {
            this.mail = mail;
            this.entity = entity;
            this.FileName = GetFileName(entity, index);
        }

        /// <summary>The part's file name; an unnamed part is called ATT0000n plus an extension for its type.</summary>
        public string FileName { get; }

        /// <summary>The decoded size in bytes.</summary>
        public int Size => this.Content.Length;

        /// <summary>
        /// Content id (0x3712001F, when the part has one), flags (0x37140003: 4 when the HTML body
        /// shows the part through "cid:", else 0) and hidden (0x7FFE000B, true in that same case).
        /// </summary>
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(this);

        private byte[] Content
        {
            get
            {
                lock (this)
                {
                    if (this.content == null)
                    {
                        using (var stream = new MemoryStream())
                        {
                            if (this.entity is MessagePart attachedMail)
                            {
                                // An attached mail is written out as its MIME text, so Size and
                                // SaveAsFile give .eml bytes here; Outlook saves an attached mail
                                // item in its own .msg format instead.
                                attachedMail.Message.WriteTo(stream);
                            }
                            else
                            {
                                ((MimePart)this.entity).Content?.DecodeTo(stream);
                            }

                            this.content = stream.ToArray();
                        }
                    }

                    return this.content;
                }
            }
        }

        private bool IsShownInBody
        {
            get
            {
                var contentId = this.entity.ContentId;
                return !string.IsNullOrEmpty(contentId)
                    && this.mail.Message.HtmlBody?.IndexOf("cid:" + contentId, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>Writes the attachment's bytes (an attached mail as MIME) to Path.</summary>
        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, this.Content);
        }

        bool IPropertySource.TryGetProperty(string key, out object value)
        {
            switch (key)
            {
                case PropertySchema.AttachContentId:
                    value = string.IsNullOrEmpty(this.entity.ContentId) ? null : this.entity.ContentId;
                    break;
                case PropertySchema.AttachFlags:
                    value = this.IsShownInBody ? 4 : 0;
                    break;
                case PropertySchema.AttachmentHidden:
                    value = this.IsShownInBody;
                    break;
                default:
                    value = null;
                    break;
            }

            return value != null;
        }

        void IPropertySource.SetProperty(string key, string schemaName, object value)
        {
            // Every property set throws in this stub; Outlook's attachment PropertyAccessor stores
            // such a value, a content id for example, on the attachment.
            throw new COMException("The stand-in keeps no properties set on attachments (\"" + schemaName + "\").", ComErrors.Failed);
        }

        private static string GetFileName(MimeEntity entity, int index)
        {
            if (entity is MessagePart attachedMail)
            {
                var name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }

                var subject = attachedMail.Message?.Subject;
                var invalid = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|', '\\', '/' }).ToArray();
                var stem = string.IsNullOrWhiteSpace(subject)
                    ? "Untitled"
                    : new string(subject.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
                return stem + ".eml";
            }

            var part = (MimePart)entity;
            if (!string.IsNullOrEmpty(part.FileName))
            {
                return part.FileName;
            }

            var extension = MimeTypes.TryGetExtension(part.ContentType.MimeType, out var found) ? found : ".dat";
            return "ATT" + index.ToString("00000") + extension;
        }
    }
}
