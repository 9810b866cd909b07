/*
 * Tracks one message queued for filing in a vault, with the number of attempts made and the time
 * of the last one. A new entry starts at zero attempts, stamped with the current UTC time, and
 * IncreaseAttemptCount updates both values. Equality and hashing use only the vault id and the
 * message id, so two entries that differ only in their attempt data count as the same.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;

namespace IxreDex.Dto
{
	[ExcludeFromCodeCoverage]
	public class SerializableQueueFilingObjectDto
	{
		#region Public Members

		public string VaultId { get; }

		public string MessageId { get; }

		public byte AttemptCount { get; private set; }

		public DateTime LastAttemptTimeUtc { get; private set; }

		#endregion Public Members

		#region Construction

		public SerializableQueueFilingObjectDto(string vaultId, string messageId)
		{
			VaultId = vaultId;
			MessageId = messageId;
			AttemptCount = 0;
			LastAttemptTimeUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Json.NET calls this constructor when deserializing, matching parameters to property
		/// names, so stored attempt counts and times survive a round trip.
		/// </summary>
		[JsonConstructor]
		public SerializableQueueFilingObjectDto(string vaultId, string messageId, byte attemptCount, DateTime lastAttemptTimeUtc)
		{
			VaultId = vaultId;
			MessageId = messageId;
			AttemptCount = attemptCount;
			LastAttemptTimeUtc = lastAttemptTimeUtc;
		}

		#endregion Construction

		#region Methods

		public void IncreaseAttemptCount()
		{
			// AttemptCount is a byte, so in an unchecked context an increment from 255 wraps it to
			// 0.
			AttemptCount++;
			LastAttemptTimeUtc = DateTime.UtcNow;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is SerializableQueueFilingObjectDto))
			{
				return false;
			}

			var compareTo = (SerializableQueueFilingObjectDto)obj;
			return VaultId == compareTo.VaultId && MessageId == compareTo.MessageId;
		}

		public override int GetHashCode()
		{
			return VaultId.GetHashCode() ^ MessageId.GetHashCode();
		}

		#endregion Methods
	}
}
