/*
 * Helpers around an M-Files IVault: cached lookups of object types and of property definition IDs
 * per class, retried check-out, check-in and undo, and builders for search conditions, typed
 * values and property values. Both cached lookups share MemoryCache.Default, with one entry per
 * vault GUID and purpose. On a miss they call the vault through RetryHelper, copy the cached
 * collection, add the new result and Set it back with a one-day absolute expiry. Vault calls run
 * inside Task.Run so blocking API calls stay off the caller's thread. The check actions report
 * failure through their return value instead of throwing.
 */
namespace IxreDex.Helpers
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Runtime.Caching;
	using System.Text;
	using System.Threading.Tasks;

	using Exceptions;
	using MFilesAPI;
	using IxreDex.Models;
	using IxreDex.Shared;

	using Polly;

	[ExcludeFromCodeCoverage]
	public static class VaultHelpers
	{
		/// <summary>
		/// Process-wide default cache, shared with any other code using MemoryCache.Default, so
		/// every key here carries a purpose prefix and the vault GUID.
		/// </summary>
		private static MemoryCache vaultCachedData = MemoryCache.Default;
		/// <summary>
		/// Absolute expiry in days, counted from the latest Set on a key, not from the first
		/// insert.
		/// </summary>
		private static readonly int timeIntervalInDays = 1;
		private static readonly NLog.Logger logger = LogHelper.Logger;
		/// <summary>
		/// Single shared connection service; GetVaultAsync only forwards to it.
		/// </summary>
		private static readonly VaultConnectionService vaultConnectionService = VaultConnectionService.GetInstance();

		#region Vault object methods

		/// <summary>
		/// One list per vault holds every object type fetched so far, e.g. GUID "{X}" gives key
		/// "ObjectTypes_{X}".
		/// </summary>
		private static string GetObjectTypeCacheKey(string vaultId)
		{
			return $"ObjectTypes_{vaultId}";
		}

		/// <summary>
		/// One dictionary per vault, keyed inside by (classId, objectTypeId), so all classes of a
		/// vault expire together.
		/// </summary>
		private static string GetObjectTypePropertyDefinitionIdByClassAsyncCacheKey(
			string vaultId)
		{
			return $"GetObjectTypePropertyDefinitionIdByClass_{vaultId}";
		}

		public static async Task<IVault> GetVaultAsync(string vaultId)
		{
			return await vaultConnectionService.GetVaultAsync(vaultId);
		}

		/// <summary>
		/// A null vault returns default without touching the cache or the API. Otherwise a cached
		/// ObjType with the same ID is returned, and only a miss costs a retried API call.
		/// </summary>
		public static async Task<ObjType> GetObjectTypeAsync(this IVault vault,
			int objectTypeId)
		{
			if (vault == default)
			{
				return default;
			}

			return await Task.Run(async () =>
			{
				LogHelper.Logger.Trace("Checking cache.");

				// Get yields null both for a key never set and for one whose day has expired.
				var cachedData = vaultCachedData.Get(
					GetObjectTypeCacheKey(vault.GetGUID()));

				if (cachedData != null)
				{
					LogHelper.Logger.Trace("Cache is not empty");

					// An empty list is handled like a miss and falls through to the API.
					if (cachedData is List<ObjType> objectTypes
						&& objectTypes.Count > 0)
					{
						LogHelper.Logger.Trace(
							"Checking if cache contains object type for id {objectTypeId}",
							objectTypeId);

						var objType = objectTypes.FirstOrDefault(objType =>
							objType.ID == objectTypeId);

						if (objType != default)
						{
							LogHelper.Logger.Trace("Return cached data for object type {objectTypeId}",
								objectTypeId);
							return objType;
						}
					}
					else
					{
						LogHelper.Logger.Trace(
							"Cache was empty or not a List<ObjType>.");
					}
				}
				else
				{
					LogHelper.Logger.Trace("Cache was empty.");
				}

				LogHelper.Logger.Trace("Try to get data from API");

				// The text is the retry helper's failure message; the API call rethrows, so each
				// failure counts as an attempt.
				var retryResult = await RetryHelper.RetryAsync(
					$"Cannot get email class information from the vault, vault id = {vault.GetGUID()}.",
					async () => await GetObjectTypeFromApiAsync(vault, objectTypeId));

				// A default FaultType means the last attempt succeeded.
				if (retryResult.FaultType == default)
				{
					LogHelper.Logger.Trace("Add information to the cache");

					// The new entry goes into a copy of the cached list, which is never changed once
					// cached, so a lookup running at the same time can read it; a default ObjType is
					// not cached. Calling Set again pushes the absolute expiry one more day forward
					// for the whole list, not only for the new entry.
					var objectTypeData = new List<ObjType>((vaultCachedData.Get(GetObjectTypeCacheKey(vault.GetGUID())) as List<ObjType>) ?? new List<ObjType>());

					if (retryResult.Result != default)
					{
						objectTypeData.Add(retryResult.Result);
					}

					vaultCachedData.Set(
						GetObjectTypeCacheKey(vault.GetGUID()),
						objectTypeData,
						DateTimeOffset.UtcNow.AddDays(timeIntervalInDays),
						default);

					LogHelper.Logger.Trace("Information added to the cache");

					return retryResult.Result;
				}

				// Reached only after every attempt failed; callers receive null and must check for
				// it.
				LogHelper.Logger.Error(retryResult.FinalException,
					"Getting email class info failed with all retry attempts");
				LogHelper.Logger.Error("Class not found.");
				return default;
			});
		}

		/// <summary>
		/// Returns property definition IDs of the class that point at objectTypeId, grouped by data
		/// type, cached per (classId, objectTypeId). A null classId is a valid key and caches an
		/// empty dictionary. Objects of type 0 always yield an empty dictionary, because the API
		/// filter drops value list 0.
		/// </summary>
		public static async Task<Dictionary<MFDataType, List<int>>> GetObjectTypePropertyDefinitionIdByClassAsync(IVault vault, int? classId, int objectTypeId)
		{
			if (vault == default)
			{
				return default;
			}

			return await Task.Run(async () =>
			{
				LogHelper.Logger.Trace("Checking cache.");

				var cachedData = vaultCachedData.Get(
					GetObjectTypePropertyDefinitionIdByClassAsyncCacheKey(
						vault.GetGUID()));

				if (cachedData != null)
				{
					LogHelper.Logger.Trace("Cache is not empty");

					if (cachedData is Dictionary<(int? ClassId, int ObjectTypeID), Dictionary<MFDataType, List<int>>> objectTypeClassData
						&& objectTypeClassData.Count > 0)
					{
						LogHelper.Logger.Trace("Checking if cache contains property data for id {objectTypeId} and \n\t\t\t\t\t\t\t\tclass {classId}.",
							objectTypeId, classId);

						// A cached empty dictionary still counts as a hit, so a class with no
						// matching properties is not fetched again until the entry expires.
						if (objectTypeClassData.ContainsKey((classId, objectTypeId)))
						{
							LogHelper.Logger.Trace("Return cached data for object type {objectTypeId} and class \n\t\t\t\t\t\t\t\t\t{classId}.",
								objectTypeId, classId);
							return objectTypeClassData[(classId, objectTypeId)];
						}
					}
					else
					{
						LogHelper.Logger.Trace("Cache was empty or not a Dictionary<(int? ClassId, int ObjectTypeID), \n\t\t\t\t\t\t\t\tDictionary<MFDataType, List<int>>>.");
					}
				}
				else
				{
					LogHelper.Logger.Trace("Cache was empty.");
				}

				LogHelper.Logger.Trace("Try to get data from API");

				var retryResult = await RetryHelper.RetryAsync(
					$"Cannot get email class information from the vault, vault id = {vault.GetGUID()}.",
					async () => await GetObjectTypePropertyDefinitionIdByClassFromApiAsync(vault, classId, objectTypeId));

				if (retryResult.FaultType == default)
				{
					LogHelper.Logger.Trace("Add information to the cache");

					// A copy of the cached dictionary, which is never changed once cached, so a lookup
					// running at the same time can read it.
					var objectTypeClassData = new Dictionary<(int? ClassId, int ObjectTypeID), Dictionary<MFDataType, List<int>>>(
						(vaultCachedData.Get(GetObjectTypePropertyDefinitionIdByClassAsyncCacheKey(vault.GetGUID())) as Dictionary<(int? ClassId, int ObjectTypeID), Dictionary<MFDataType, List<int>>>) ??
						new Dictionary<(int? ClassId, int ObjectTypeID), Dictionary<MFDataType, List<int>>>());

					// The indexer overwrites an entry for the same key, so two misses fetching at
					// the same time end with the later result.
					objectTypeClassData[(classId, objectTypeId)] = retryResult.Result;

					vaultCachedData.Set(
						GetObjectTypePropertyDefinitionIdByClassAsyncCacheKey(
							vault.GetGUID()),
						objectTypeClassData,
						DateTimeOffset.UtcNow.AddDays(timeIntervalInDays),
						default);

					LogHelper.Logger.Trace("Information added to the cache");

					return retryResult.Result;
				}

				LogHelper.Logger.Error(retryResult.FinalException,
					"Getting class data for object type failed.");
				LogHelper.Logger.Error("Object type class not found.");
				return default;
			});
		}
		#endregion

		#region API getter methods
		/// <summary>
		/// Keeps class properties whose ValueListId equals a non-zero objectTypeId and whose
		/// UpdateType is the default MFUpdateType, grouped by DataType. For example, properties
		/// 1100 (lookup, list 101), 1101 (multi-select lookup, list 101) and 1102 (text, list 0)
		/// with objectTypeId 101 give {Lookup: [1100], MultiSelectLookup: [1101]}.
		/// </summary>
		private static async Task<Dictionary<MFDataType, List<int>>> GetObjectTypePropertyDefinitionIdByClassFromApiAsync(IVault vault, int? classId, int objectTypeId)
		{
			// A null classId, or a class the helper does not find, falls through to an empty
			// dictionary, which the caller then caches as a real result.
			if (classId.HasValue)
			{
				var classStopwatch = System.Diagnostics.Stopwatch.StartNew();

				var @class = await ClassOperationsHelper.GetObjectClassAsync(
					vault, classId.Value);

				if (@class != default)
				{
					// Save to a local variable so that we can filter it later and
					// simplify the noise level, we also get information about
					// extended class properties, but we dont need it
					var classProperties = @class.ClassProperties;

					// Filter class properties for direct property matches or
					// lookup of the object we are interested
					var propsWithObjectTypeId =
						classProperties.Where(propDef =>
							propDef.ValueListId == objectTypeId &&
							propDef.ValueListId != 0 &&
							propDef.UpdateType == default(MFUpdateType)
						)
						.GroupBy(
							propDef => propDef.DataType,
							propDef => propDef.Id,
							(key, g) => new { key, v = g.ToList() })
						.ToDictionary(a => a.key, a => a.v);

					// Timing is logged only on the path where the class was found.
					classStopwatch.Stop();

					logger.Trace("Class retrieval and manipulation took {elapsed}ms.",
						classStopwatch.ElapsedMilliseconds);

					return propsWithObjectTypeId;
				}
			}

			return new Dictionary<MFDataType, List<int>>();
		}

		private static async Task<ObjType> GetObjectTypeFromApiAsync(IVault vault,
			int objectTypeId)
		{
			try
			{
				// Any failure, including an unknown ID, is logged and rethrown, so the retry tries
				// again and then reports the fault.
				return await Task.Run(() => vault.ObjectTypeOperations.GetObjectType(
					objectTypeId));
			}
			catch (Exception ex)
			{
				logger.Error(ex,
					@"Object type with ID = {objectTypeId} in the vault with iD = {vaultGuid} is not
						found or deleted.", objectTypeId, vault.GetGUID());
				throw;
			}
		}
		#endregion

		#region vault Actions

		/// <summary>
		/// Check-out is retried with a delay; after the last failed attempt the error is logged and
		/// the result wraps a null ObjectVersion, so callers must inspect the result instead of
		/// catching.
		/// </summary>
		public static async Task<ObjectOperationResult> TryCheckOutAsync(
			this IVault vault, ObjID objectId)
		{
			ObjectVersion objectVersion = default;

			var checkOutResult = await RetryHelper.RetryWithDelayAsync(
				$"Checking out object with ID = {objectId.ID} failed.",
				async () => await Task.Run(
					() => vault.ObjectOperations.CheckOut(objectId)));

			if (checkOutResult.Outcome == OutcomeType.Successful)
			{
				objectVersion = checkOutResult.Result;
			}
			else
			{
				LogHelper.Logger.Error(
					"Last attempt of TryCheckOut has failed object with ID = {objectId}",
					objectId.ID);
			}

			return new ObjectOperationResult(objectVersion);
		}

		/// <summary>
		/// Same pattern as TryCheckOutAsync, applied to checking in a specific ObjVer.
		/// </summary>
		public static async Task<ObjectOperationResult> TryCheckInAsync(
			this IVault vault, ObjVer objVer)
		{
			ObjectVersion objectVersion = default;

			var checkInResult = await RetryHelper.RetryWithDelayAsync(
				$"Checking in object with ID = {objVer.ID} failed.",
				async () => await Task.Run(
					() => vault.ObjectOperations.CheckIn(objVer)));

			if (checkInResult.Outcome == OutcomeType.Successful)
			{
				objectVersion = checkInResult.Result;
			}
			else
			{
				LogHelper.Logger.Error(
					"last attempt of TryCheckIn has failed object with ID = {objId}",
					objVer.ID);
			}

			return new ObjectOperationResult(objectVersion);
		}

		/// <summary>
		/// Returns true only when the undo produced a non-null ObjectVersion; any final failure
		/// yields false.
		/// </summary>
		public static async Task<bool> TryUndoCheckOutAsync(
			this IVault vault, ObjVer objVer)
		{
			ObjectVersion localObjectVersion = default;

			var undoCheckOutResult = await RetryHelper.RetryWithDelayAsync(
				$"Undo checking out object with ID = {objVer.ID} failed.",
				async () => await Task.Run(
					() => vault.ObjectOperations.UndoCheckout(objVer)));

			if (undoCheckOutResult.Outcome == OutcomeType.Successful)
			{
				localObjectVersion = undoCheckOutResult.Result;
			}
			else
			{
				LogHelper.Logger.Error(
					"last attempt of TryUndoCheckOut has failed object with ID = {objId}",
					objVer.ID);
			}

			return (localObjectVersion != default);
		}

		#endregion

		#region PropertySearch Methods

		/// <summary>
		/// Builds one line per property, e.g. "Property Definition ID: 0;\tValue: Invoice". Any
		/// exception, even halfway through, is logged and the whole result becomes an empty string.
		/// Null or empty input also gives an empty string.
		/// </summary>
		public static string FormatToString(this PropertyValues propertyValues)
		{
			try
			{
				if (propertyValues == null || propertyValues.Count == 0)
				{
					return string.Empty;
				}

				var res = new StringBuilder();

				foreach (PropertyValue propertyValue in propertyValues)
				{
					res.AppendLine(
						$"Property Definition ID: {propertyValue.PropertyDef};\t" +
						$"Value: {propertyValue.Value.GetValueAsUnlocalizedText()}");
				}

				return res.ToString();
			}
			catch (Exception e)
			{
				logger.Error(e.Message);
				return string.Empty;
			}
		}

		/// <summary>
		/// Null entries are skipped, but a null collection makes Cast throw ArgumentNullException.
		/// </summary>
		public static List<int> GetIds(this PropertyValues propertyValues)
		{
			return propertyValues.Cast<PropertyValue>()
				.Where(x => x != null).Select(
					x => x.PropertyDef).ToList();
		}

		/// <summary>
		/// No retry or catch here, so an unknown object type ID surfaces as the API's exception to
		/// the caller.
		/// </summary>
		public static async Task<int> GetObjectTypeDefaultPropertyDefinitionIdAsync(
			IVault vault, int objectTypeId)
		{
			var objectType =
				await Task.Run(() => vault.ObjectTypeOperations.GetObjectType(
					objectTypeId));

			return objectType.DefaultPropertyDef;
		}

		#endregion PropertySearch Methods

		#region object operations

		#region Search condition

		/// <summary>
		/// Compares the property definitionId against value, which is typed by dataType, with no
		/// parent-child expansion.
		/// </summary>
		public static SearchCondition CreateSearchCondition(MFConditionType conditionType,
			int definitionId, MFDataType dataType, object value)
		{
			var searchCondition = new SearchCondition();
			searchCondition.ConditionType = conditionType;
			searchCondition.Expression.SetPropertyValueExpression(definitionId,
				MFParentChildBehavior.MFParentChildBehaviorNone, default);
			searchCondition.TypedValue.SetValue(dataType, value);

			return searchCondition;
		}

		public static SearchConditionEx CreateSearchConditionEx(MFConditionType conditionType,
			int definitionId, MFDataType dataType, object value)
		{
			var searchConditionEx = new SearchConditionEx();
			searchConditionEx.Set(
				CreateSearchCondition(conditionType, definitionId, dataType, value),
				true, false, false);

			return searchConditionEx;
		}

		/// <summary>
		/// Same as the property overload, but the left side is an object status field such as
		/// object type or deleted flag.
		/// </summary>
		public static SearchCondition CreateSearchCondition(MFConditionType conditionType,
			MFStatusType statusType, MFDataType dataType, object value)
		{
			var searchCondition = new SearchCondition();
			searchCondition.ConditionType = conditionType;
			searchCondition.Expression.SetStatusValueExpression(statusType, default);
			searchCondition.TypedValue.SetValue(dataType, value);

			return searchCondition;
		}

		public static SearchConditionEx CreateSearchConditionEx(MFConditionType conditionType,
			MFStatusType statusType, MFDataType dataType, object value)
		{
			var searchConditionEx = new SearchConditionEx();
			searchConditionEx.Set(
				CreateSearchCondition(conditionType, statusType, dataType, value),
				true, false, false);

			return searchConditionEx;
		}

		/// <summary>
		/// Searches any field with the given full-text flags for searchWord, always typed as
		/// single-line text.
		/// </summary>
		public static SearchCondition CreateSearchCondition(MFConditionType conditionType,
			MFFullTextSearchFlags flags, string searchWord)
		{
			var searchCondition = new SearchCondition();
			searchCondition.ConditionType = conditionType;
			searchCondition.Expression.SetAnyFieldExpression(flags);
			searchCondition.TypedValue.SetValue(MFDataType.MFDatatypeText,
				searchWord);

			return searchCondition;
		}

		/// <summary>
		/// Always uses a contains condition; propertyDefType must be a text-capable type for
		/// textQuery to be accepted by SetValue.
		/// </summary>
		public static SearchCondition CreatePropertyTextSearchCondition(string textQuery,
			int propertyDefId, MFDataType propertyDefType)
		{
			var condition = new SearchCondition();

			condition.ConditionType = MFConditionType.MFConditionTypeContains;
			condition.Expression.SetPropertyValueExpression(propertyDefId,
				MFParentChildBehavior.MFParentChildBehaviorNone, default);
			condition.TypedValue.SetValue(propertyDefType, textQuery);

			return condition;
		}

		/// <summary>
		/// Like the any-field overload, but the full-text flags are fixed and the caller chooses
		/// both condition and value type.
		/// </summary>
		public static SearchCondition CreateFullTextSearchCondition(MFConditionType conditionType,
			MFDataType dataType, object value)
		{
			var searchCondition = new SearchCondition();
			searchCondition.ConditionType = conditionType;
			searchCondition.Expression.SetAnyFieldExpression(
				(MFFullTextSearchFlags)0x30020000);
			searchCondition.TypedValue.SetValue(dataType, value);

			return searchCondition;
		}

		/// <summary>
		/// Same as CreatePropertyTextSearchCondition, but textQuery is matched as a wildcard
		/// pattern.
		/// </summary>
		public static SearchCondition CreatePropertyWildcardTextSearchCondition(string textQuery, int propertyDefId,
			MFDataType propertyDefType)
		{
			var condition = new SearchCondition();

			condition.ConditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;
			condition.Expression.SetPropertyValueExpression(propertyDefId,
				MFParentChildBehavior.MFParentChildBehaviorNone, default);
			condition.TypedValue.SetValue(propertyDefType, textQuery);

			return condition;
		}

		#endregion

		#region TypedValue

		public static TypedValue CreateTypedValue(MFDataType dataType, object value)
		{
			var typedValue = new TypedValue();
			typedValue.SetValue(dataType, value);
			return typedValue;
		}

		#endregion

		#region Property Value

		/// <summary>
		/// Resolves the built-in definition to its vault ID with retries, then wraps value. After
		/// all attempts fail it logs and returns null instead of throwing.
		/// </summary>
		public static async Task<PropertyValue> CreateBuiltInPropertyValueAsync(IVault vault,
			MFBuiltInPropertyDef definitionId, MFDataType dataType, object value)
		{
			var retryResult = await RetryHelper.RetryAsync(
				$"Cannot get property def information from the vault, property definition = {definitionId}.",
				async () => await Task.Run(
					() => vault.PropertyDefOperations.GetBuiltInPropertyDef(definitionId)));

			if (retryResult.FaultType == default)
			{
				var newPropertyValue = new PropertyValue();
				newPropertyValue.PropertyDef = retryResult.Result.ID;
				newPropertyValue.Value.SetValue(dataType, value);

				return newPropertyValue;
			}

			LogHelper.Logger.Error(retryResult.FinalException,
				"Getting property def info failed with all retry attempts");

			return null;
		}

		/// <summary>
		/// Fetches the definition once, without retry, so that its ID and data type can be checked
		/// against the caller's dataType before the value is set.
		/// </summary>
		public static async Task<PropertyValue> CreatePropertyValueAsync(IVault vault,
			int definitionId, MFDataType dataType, object value)
		{
			PropertyDef definition = default;
			try
			{
				definition = await Task.Run(
					() => vault.PropertyDefOperations.GetPropertyDef(definitionId));
			}
			catch (Exception ex)
			{
				logger.Error(ex,
					"Filing: Getting property definition with ID = {definitionId} failed.", definitionId);
			}

			// A missing definition, which GetPropertyDef reports by throwing, and a data type
			// different from the one supplied both return null rather than throwing.
			if (definition == default ||
				definition.DataType != dataType)
			{
				logger.Warn(
					"Filing: Supplied type doesn't match the expected property type.");
				return null;
			}

			var property = new PropertyValue();
			property.PropertyDef = definition.ID;
			property.Value.SetValue(dataType, value);

			return property;
		}

		/// <summary>
		/// Builds a placeholder value of the definition's own type via GetDefaultValue. That call
		/// sits outside the try, so a lookup or multi-select lookup definition throws
		/// LookupsNotSupportedException to the caller.
		/// </summary>
		public static async Task<PropertyValue> CreateDefaultRequiredPropertyValueAsync(
			IVault vault, int definitionId)
		{
			PropertyDef definition = default;
			try
			{
				definition = await Task.Run(
					() => vault.PropertyDefOperations.GetPropertyDef(definitionId));
			}
			catch (Exception ex)
			{
				logger.Error(ex,
					"Filing: Getting default required property failed.");
			}

			if (definition == default)
			{
				logger.Warn(
					"Required Property Definition with ID = {definitionId} was not found.",
					definitionId);
				return null;
			}

			var property = new PropertyValue();
			property.PropertyDef = definition.ID;
			property.Value.SetValue(definition.DataType,
				GetDefaultValue(definition.DataType));

			return property;
		}
		#endregion


		/// <summary>
		/// Drops the last backslash-separated segment: "C:\dir\file.txt" gives "C:\dir", "C:\dir\"
		/// gives "C:\dir", and a string without a backslash gives "". A null, empty or whitespace
		/// path throws ArgumentNullException.
		/// </summary>
		public static string RemoveFileNameFromPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentNullException(nameof(path));
			}

			var splitArr = path.Split('\\');
			Array.Resize(ref splitArr, splitArr.Length - 1);
			return string.Join("\\", splitArr);
		}

		#endregion object operations

		#region Private Methods

		/// <summary>
		/// Maps each data type to a value that SetValue accepts for it. Text types read a resource
		/// string; date and time types are taken in UTC; lookups throw; uninitialized and unlisted
		/// types return -2.
		/// </summary>
		private static object GetDefaultValue(MFDataType dataType)
		{
			var valueForText = Resources.IxreDex.DefaultTextValue;

			switch (dataType)
			{
				case MFDataType.MFDatatypeText:
					return valueForText;

				case MFDataType.MFDatatypeInteger:
					return 0;

				case MFDataType.MFDatatypeFloating:
					return 0.0F;

				case MFDataType.MFDatatypeDate:
					var localDateTime = DateTime.Now;
					// Converting before taking .Date picks the UTC day, e.g. 00:30 local at UTC+2
					// gives the previous calendar day.
					localDateTime = localDateTime.ToUniversalTime();
					return localDateTime.Date;

				case MFDataType.MFDatatypeTime:
					var localDateTimeTime = DateTime.Now;
					localDateTimeTime = localDateTimeTime.ToUniversalTime();
					return localDateTimeTime.TimeOfDay;

				case MFDataType.MFDatatypeTimestamp:
					var localDateTimeNow = DateTime.Now;
					return localDateTimeNow.ToUniversalTime();

				case MFDataType.MFDatatypeBoolean:
					return false;

				case MFDataType.MFDatatypeLookup:
				case MFDataType.MFDatatypeMultiSelectLookup:
					throw new LookupsNotSupportedException();

				case MFDataType.MFDatatypeInteger64:
					return 0L;

				case MFDataType.MFDatatypeFILETIME:
					var localDateTimeFileTime = DateTime.Now;
					// ToFileTime gives the count of 100-nanosecond intervals since 1601 in UTC, as
					// a long, even though it starts from local time.
					return localDateTimeFileTime.ToFileTime();

				case MFDataType.MFDatatypeMultiLineText:
					return valueForText;

				case MFDataType.MFDatatypeACL:
					return new AccessControlList();

				case MFDataType.MFDatatypeUninitialized:
				default:
					return -2;
			}
		}

		#endregion
	}
}
