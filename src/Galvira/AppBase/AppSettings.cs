using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Galvira.AppBase
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The app's settings: a JSON object of string values in a file, saved on every change.
	/// Cloud services write their tokens from their own threads, so access is locked.
	/// </summary>
	public class AppSettings
	{
		private const int			DEFAULT_TIMEOUT = 30000;

		private string				m_sFilePath;
		private Dictionary<string, string>
									m_vValues;

		//---------------------------------------------------------------------
		internal AppSettings(string sFilePath)
		{
			m_sFilePath = sFilePath;
			if (File.Exists(sFilePath))
				m_vValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(sFilePath));
			if (m_vValues == null)
				m_vValues = new Dictionary<string, string>();
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// The value, or null when it was never set.
		/// </summary>
		public string GetValue(string sKey)
		{
			lock (m_vValues)
			{
				string sValue;
				return m_vValues.TryGetValue(sKey, out sValue) ? sValue : null;
			}
		}

		public void SetValue(string sKey, string sValue)
		{
			lock (m_vValues)
			{
				m_vValues[sKey] = sValue;
				File.WriteAllText(m_sFilePath, JsonConvert.SerializeObject(m_vValues, Formatting.Indented));
			}
		}

		//---------------------------------------------------------------------
		public void SetDateTimeValue(string sKey, DateTime dtValue)
		{
			SetValue(sKey, dtValue.ToString("o", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The stored time, or DateTime.MinValue when it is missing or unreadable.
		/// </summary>
		public DateTime GetDateTimeValue(string sKey)
		{
			DateTime dtValue;
			string sValue = GetValue(sKey);
			if (sValue != null && DateTime.TryParse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dtValue))
				return dtValue;
			return DateTime.MinValue;
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Milliseconds after the screen goes off until the open wallet is locked; 0 locks at once.
		/// </summary>
		public int Timeout
		{
			get
			{
				int nTimeout;
				return int.TryParse(GetValue("Timeout"), NumberStyles.Integer, CultureInfo.InvariantCulture, out nTimeout) ? nTimeout : DEFAULT_TIMEOUT;
			}
		}
	}
}
