/*
 * Maps email fields to vault property definition ids stored under NVSKey names, and turns a mail
 * item into one DTO per configured field. A property counts as unset when null or -2; From and
 * Subject map -2 to null in their getters, the others are checked for -2 in the method. After
 * reading the mail, one vault call fetches all property definitions and each DTO takes the vault's
 * data type where it differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MFilesAPI;
using IxreDex.Dto;
using IxreDex.Helpers;
using Microsoft.Office.Interop.Outlook;

namespace IxreDex.Settings.VaultSettings
{
    [ExcludeFromCodeCoverage]
    public sealed class AdvancedSettings
    {
        /// <summary>
        /// Only From and Subject have backing fields, because only they hide -2 in the getter.
        /// </summary>
        private int? fromPropDef;
        private int? subjectPropDef;

        [NVSKey("ClassID", 0)]
        public int? DefaultClass { get; set; }

        [NVSKey("ToPD", 1)]
        public int? To { get; set; }

        [NVSKey("FromPD", 2)]
        public int? From { get => fromPropDef == -2 ? null : fromPropDef; set => fromPropDef = value; }

        [NVSKey("CcPD", 3)]
        public int? Cc { get; set; }

        [NVSKey("SubjectPD", 4)]
        public int? Subject { get => subjectPropDef == -2 ? null : subjectPropDef; set => subjectPropDef = value; }

        [NVSKey("ReceivedPD", 5)]
        public int? Received { get; set; }

        [NVSKey("SentPD", 6)]
        public int? Sent { get; set; }

        [NVSKey("ImportancePD", 7)]
        public int? Importance { get; set; }

        [NVSKey("SensitivityPD", 8)]
        public int? Sensitivity { get; set; }

        public AdvancedSettings() { }

        public AdvancedSettings(int? defaultClass, int? to, int? from, int? cc, int? subject, int? received, int? sent, int? importance, int? sensitivity)
        {
            DefaultClass = defaultClass;
            To = to;
            From = from;
            Cc = cc;
            Subject = subject;
            Received = received;
            Sent = sent;
            Importance = importance;
            Sensitivity = sensitivity;
        }

        /// <summary>
        /// Results come in a fixed order: To, From, Cc, Subject, Received, Sent, Importance,
        /// Sensitivity. Each mail read is awaited in turn, not in parallel.
        /// </summary>
        public async Task<List<AdvancedPropertyDto>> GetDataForEmailPropertyValuesAsync(MailItem mailItem, IVault vault)
        {
            List<AdvancedPropertyDto> result = new List<AdvancedPropertyDto>();

            // Null and -2 both mean the field is not mapped, so no DTO is made.
            if (To != null && To != -2)
            {
                // Recipient addresses are joined with "; ", e.g. two addresses A and B give "A;
                // B". With no recipients the empty string is still added.
                result.Add(new AdvancedPropertyDto(
                    To.Value,
                    MFDataType.MFDatatypeMultiLineText,
                    string.Join("; ", await MailItemHelper.GetEmailAddressesAsync(mailItem, OlMailRecipientType.olTo))));
            }

            if (From != null && From != -2)
            {
                // Unlike To and Cc, From is added only when the sender address is not blank.
                var from = await MailItemHelper.GetSenderEmailAddressAsync(mailItem);
                if (!string.IsNullOrWhiteSpace(from))
                    result.Add(new AdvancedPropertyDto(From.Value, MFDataType.MFDatatypeText, from));
            }

            if (Cc != null && Cc != -2)
            {
                result.Add(new AdvancedPropertyDto(
                    Cc.Value,
                    MFDataType.MFDatatypeMultiLineText,
                    string.Join("; ", await MailItemHelper.GetEmailAddressesAsync(mailItem, OlMailRecipientType.olCC))));
            }

            if (Subject != null && Subject != -2)
            {
                result.Add(new AdvancedPropertyDto(Subject.Value, MFDataType.MFDatatypeText, mailItem.Subject));
            }

            if (Received != null && Received != -2)
            {
                // Received and Sent are converted to UTC before being stored as timestamps.
                result.Add(new AdvancedPropertyDto(Received.Value, MFDataType.MFDatatypeTimestamp, mailItem.ReceivedTime.ToUniversalTime()));
            }

            if (Sent != null && Sent != -2)
            {
                result.Add(new AdvancedPropertyDto(Sent.Value, MFDataType.MFDatatypeTimestamp, mailItem.SentOn.ToUniversalTime()));
            }

            if (Importance != null && Importance != -2)
            {
                // Importance and Sensitivity pass the mail item's raw values tagged as text; the
                // loop below may replace that type with the vault's.
                result.Add(new AdvancedPropertyDto(Importance.Value, MFDataType.MFDatatypeText, mailItem.Importance));
            }

            if (Sensitivity != null && Sensitivity != -2)
            {
                result.Add(new AdvancedPropertyDto(Sensitivity.Value, MFDataType.MFDatatypeText, mailItem.Sensitivity));
            }

            // Fetched after the mail is read, and once for all results, not once per property.
            Dictionary<int, IxreDex.Models.ClassPropertyModel> allPropertyDefs = await ClassOperationsHelper.GetAllPropertyDefsAsync(vault);

            foreach (AdvancedPropertyDto property in result)
            {
                // A result whose property definition id is missing from the vault leaves
                // actPropDef at its default and keeps its own data type. Otherwise the data type is
                // replaced with the vault's own type where the two differ.
                allPropertyDefs.TryGetValue(property.PropertyDefinitionId, out var actPropDef);
                if (actPropDef != null && actPropDef.DataType != property.DataType)
                {
                    property.UpdateDataType(actPropDef.DataType);
                }
            }

            // May be empty when no field is mapped.
            return result;
        }
    }
}
