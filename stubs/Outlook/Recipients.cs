// Stand-in for Outlook's Recipients, Recipient, AddressEntry, AddressEntries, ExchangeUser,
// ExchangeDistributionList and Account (Microsoft.Office.Interop.Outlook PIA). Addresses come from
// .eml headers, so every entry is a resolved SMTP address (olSmtpAddressEntry); there is no
// Exchange directory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> recipients;

        internal Recipients(List<Recipient> recipients)
        {
            this.recipients = recipients;
        }

        public int Count => this.recipients.Count;

        /// <summary>1-based, as in Outlook.</summary>
        public Recipient this[object Index] => this.recipients[Convert.ToInt32(Index) - 1];

        public IEnumerator GetEnumerator()
        {
            return this.recipients.GetEnumerator();
        }
    }

    public class Recipient
    {
        internal Recipient(string name, string address, OlMailRecipientType type)
        {
            this.Name = string.IsNullOrEmpty(name) ? address : name;
            this.Address = address;
            this.Type = (int)type;
            this.AddressEntry = new AddressEntry(name, address);
        }

        public string Name { get; }

        public string Address { get; }

        /// <summary>The OlMailRecipientType value: olTo 1, olCC 2, olBCC 3.</summary>
        public int Type { get; }

        public bool Resolved => true;

        public AddressEntry AddressEntry { get; }
    }

    public class AddressEntry
    {
        internal AddressEntry(string name, string address)
        {
            this.Name = string.IsNullOrEmpty(name) ? address : name;
            this.Address = address;
        }

        public string Name { get; }

        public string Address { get; }

        public string Type => "SMTP";

        public OlAddressEntryUserType AddressEntryUserType => OlAddressEntryUserType.olSmtpAddressEntry;

        /// <summary>Empty for an SMTP entry, as in Outlook.</summary>
        public AddressEntries Members => new AddressEntries(new List<AddressEntry>());

        /// <summary>Null: an SMTP entry is not an Exchange user.</summary>
        public ExchangeUser GetExchangeUser()
        {
            return null;
        }

        /// <summary>Null: an SMTP entry is not an Exchange distribution list.</summary>
        public ExchangeDistributionList GetExchangeDistributionList()
        {
            return null;
        }
    }

    public class AddressEntries : IEnumerable
    {
        private readonly List<AddressEntry> entries;

        internal AddressEntries(List<AddressEntry> entries)
        {
            this.entries = entries;
        }

        public int Count => this.entries.Count;

        public IEnumerator GetEnumerator()
        {
            return this.entries.GetEnumerator();
        }
    }

    /// <summary>Never handed out by the stand-in (it has no Exchange directory); declared for the callers.</summary>
    public class ExchangeUser
    {
        internal ExchangeUser(string primarySmtpAddress)
        {
            this.PrimarySmtpAddress = primarySmtpAddress;
        }

        public string PrimarySmtpAddress { get; }
    }

    /// <summary>Never handed out by the stand-in (it has no Exchange directory); declared for the callers.</summary>
    public class ExchangeDistributionList
    {
        internal ExchangeDistributionList(AddressEntries members)
        {
            this.Members = members;
        }

        public AddressEntries Members { get; }
    }

    public class Account
    {
        internal Account(string smtpAddress)
        {
            this.SmtpAddress = smtpAddress;
        }

        public string SmtpAddress { get; }
    }
}
