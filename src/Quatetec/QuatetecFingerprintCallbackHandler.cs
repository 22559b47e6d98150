namespace Quatetec
{
	/// <summary>
	/// Receives the outcome of a FingerprintHelper prompt.
	/// </summary>
	public interface QuatetecFingerprintCallbackHandler
	{
		void OnFingerprintResult(FingerprintHelper.ResultCode nResult);
	}
}
