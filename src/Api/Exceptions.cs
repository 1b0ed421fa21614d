/*
 * The exception the server throws to its clients, and its error codes. Codes are HRESULT values
 * (severity bit set, so negative as int); most lie in the server's own range 0x80041000-0x80041FFF.
 * Names from the different parts of the server that stand for the same error share one value.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Error codes of MTBException (HRESULT values).
	/// </summary>
	public enum MTBExceptionCode
	{
		/// <summary>The start of the hardware model failed.</summary>
		E_INITFAILED = unchecked((int)0x80041001),
		/// <summary>A configuration file could not be read.</summary>
		E_IOERROR = unchecked((int)0x80041002),

		/// <summary>The configuration holds invalid or missing data.</summary>
		kInvalidConfigFile = unchecked((int)0x80041003),
		ConfigFile = kInvalidConfigFile,
		ConfigFileInitFailed = kInvalidConfigFile,
		ConfigurationFileError = kInvalidConfigFile,
		CTRL_InvalidConfigFileData = kInvalidConfigFile,
		TAG_NOT_FOUND = kInvalidConfigFile,
		mtbInitFromXMLId = kInvalidConfigFile,
		MTB_CFG_FILE = kInvalidConfigFile,

		/// <summary>The configuration file does not pass validation.</summary>
		E_CONFIGFILEINVALID = unchecked((int)0x80041004),
		/// <summary>A node of the configuration file is missing.</summary>
		E_XMLNODENOTFOUND = unchecked((int)0x80041005),
		/// <summary>The configuration file names no active configuration.</summary>
		E_NOACTIVECONFIGURATION = unchecked((int)0x80041006),

		/// <summary>The component is locked by another client.</summary>
		kWrongLockingID = unchecked((int)0x80041007),
		WrongLockingID = kWrongLockingID,
		WRONG_LOCKING_ID = kWrongLockingID,
		MTB_WRONG_LOCKING_ID = kWrongLockingID,
		mtbZenlelioWrongLockingIDId = kWrongLockingID,

		/// <summary>The component is locked; only the locking client may change it.</summary>
		kLocked = unchecked((int)0x80041008),
		Locked = kLocked,
		LOCKED = kLocked,
		MTB_ALREADY_LOCKED = kLocked,
		mtbLockedId = kLocked,

		/// <summary>The active configuration was written by another server version.</summary>
		E_OLDCONFIGURATION = unchecked((int)0x80041009),
		/// <summary>A configuration file could not be saved.</summary>
		E_SAVEFAILED = unchecked((int)0x8004100A),
		/// <summary>The backup of a configuration file could not be made.</summary>
		E_CREATEBACKUPFAILED = unchecked((int)0x8004100B),
		/// <summary>The client ID is not logged in.</summary>
		ClientNotExists = unchecked((int)0x8004100C),
		/// <summary>The client is not available (for locking).</summary>
		ClientNotAvailable = unchecked((int)0x8004100D),

		/// <summary>No scale (unit) is configured for the default unit.</summary>
		kDefaultScaleNotDefined = unchecked((int)0x8004100E),

		/// <summary>The position cannot be set with this motorization.</summary>
		kPositionSetNotPossible = unchecked((int)0x8004100F),
		mtbPositionSetIllegCompId = kPositionSetNotPossible,

		/// <summary>The object is already locked by another client.</summary>
		NotPossibleBecauseLocked = unchecked((int)0x80041010),
		/// <summary>The configuration of the hardware model is invalid.</summary>
		ConfigInvalid = unchecked((int)0x80041011),
		/// <summary>A changer element could not be exchanged.</summary>
		mtbElementChangeId = unchecked((int)0x80041012),
		/// <summary>The function is not available on this component.</summary>
		NotActive = unchecked((int)0x80041013),

		/// <summary>An argument is invalid (E_INVALIDARG).</summary>
		E_INVALIDARG = unchecked((int)0x80070057),
		/// <summary>Unexpected failure (E_UNEXPECTED).</summary>
		MTB_UNEXPECTED = unchecked((int)0x8000FFFF)
	}

	/// <summary>
	/// Error codes of the hardware kernel (HRESULT values).
	/// </summary>
	public enum MTBKernelException
	{
		/// <summary>A device could not be set up.</summary>
		errInitialFailed = unchecked((int)0x80042001),
		/// <summary>The device is not available (e.g. locked by another client).</summary>
		errNotAvailable = unchecked((int)0x80042002),
		/// <summary>Internal error, e.g. reported by the CAN server.</summary>
		errInternal = unchecked((int)0x80042003)
	}

	/// <summary>
	/// Error numbers as int, and the conversion of plain error numbers into HRESULT values.
	/// </summary>
	public static class MTBErrorApi
	{
		/// <summary>Invalid configuration (same as MTBExceptionCode.kInvalidConfigFile).</summary>
		public const int ErrConfigFile = (int)MTBExceptionCode.kInvalidConfigFile;
		/// <summary>Already locked by another client (same as MTBExceptionCode.NotPossibleBecauseLocked).</summary>
		public const int ErrAlreadyLocked = (int)MTBExceptionCode.NotPossibleBecauseLocked;
		/// <summary>The monitoring thread did not end in time.</summary>
		public const int ErrMonitoringTimeout = unchecked((int)0x80041014);

		private const int HResultBase = unchecked((int)0x80041000);

		/// <summary>
		/// Returns the HRESULT for an error: a value that already is a failure HRESULT (negative)
		/// is returned unchanged, 0 stays 0 (success), and a plain error number n (1..0xFFF) becomes
		/// 0x80041000 + n.
		/// </summary>
		public static int ErrorToHRESULT(int error)
		{
			if (error <= 0)
				return error;

			return HResultBase | (error & 0x0FFF);
		}
	}

	/// <summary>
	/// Exception of the server. The message is a format string for the arguments given with it.
	/// </summary>
	[Serializable]
	public class MTBException : Exception
	{
		/// <summary>Error in the configuration file.</summary>
		public const int MTB_ERR_CONFIG_FILE = (int)MTBExceptionCode.kInvalidConfigFile;
		/// <summary>Invalid data in the configuration (ini) file.</summary>
		public const int MTB_E_INVALIDINIFILE = (int)MTBExceptionCode.kInvalidConfigFile;
		/// <summary>A command could not be carried out (e.g. light manager mode not available).</summary>
		public const int MTB_ERR_COMMAND = unchecked((int)0x80041015);
		/// <summary>A contrast manager command could not be carried out.</summary>
		public const int MTB_ERR_CONTRAST_MANAGER_COMMAND = unchecked((int)0x80041016);

		private const string ErrorCodeKey = "MTBErrorCode";

		private readonly int m_ErrorCode;

		public MTBException(string message, MTBExceptionCode code, params object[] args)
			: this(message, (int)code, null, args)
		{
		}

		public MTBException(string message, MTBExceptionCode code, Exception innerException, params object[] args)
			: this(message, (int)code, innerException, args)
		{
		}

		public MTBException(string message, MTBKernelException code, params object[] args)
			: this(message, (int)code, null, args)
		{
		}

		public MTBException(string message, MTBKernelException code, Exception innerException, params object[] args)
			: this(message, (int)code, innerException, args)
		{
		}

		public MTBException(string message, int code, params object[] args)
			: this(message, code, null, args)
		{
		}

		public MTBException(string message, int code, Exception innerException, params object[] args)
			: base(FormatMessage(message, args), innerException)
		{
			m_ErrorCode = code;
			HResult = code;
		}

		protected MTBException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			m_ErrorCode = info.GetInt32(ErrorCodeKey);
		}

		/// <summary>
		/// The error code (HRESULT), one of MTBExceptionCode, MTBKernelException or the constants
		/// of this class and MTBErrorApi.
		/// </summary>
		public int ErrorCode
		{
			get { return m_ErrorCode; }
		}

		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue(ErrorCodeKey, m_ErrorCode);
		}

		/// <summary>
		/// Puts the arguments into the message. A message that does not fit its arguments as a
		/// format string gets them appended instead, so no argument is lost.
		/// </summary>
		private static string FormatMessage(string message, object[] args)
		{
			if (message == null || args == null || args.Length == 0)
				return message;

			try
			{
				return string.Format(CultureInfo.CurrentCulture, message, args);
			}
			catch (FormatException)
			{
				StringBuilder sb = new StringBuilder(message);
				sb.Append(" (");
				for (int i = 0; i < args.Length; i++)
				{
					if (i > 0)
						sb.Append(", ");
					sb.Append(args[i]);
				}
				sb.Append(")");
				return sb.ToString();
			}
		}
	}
}
