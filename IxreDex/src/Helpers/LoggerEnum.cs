namespace IxreDex.Helpers
{
	/// <summary>
	/// Names of the loggers.
	/// </summary>
	public enum LoggerEnum
	{
		MFOGeneral,
		DeltaSync
	}
}
