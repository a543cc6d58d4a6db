using System;
using System.Linq;
using Evmeria.Business.Framework.Security;
using System.Configuration;
using Evmeria.EmisWeb.Logging;
using EM_PACC;
using Evmeria.EMISReporting.Core;

namespace Evmeria.API.EMIS.WEB.Concrete
{
	/// <summary>
	/// Object to wrap access to the EM_PACC object, taking into account
	/// the different ways of loggin in.
	/// </summary>
	public class EMPACC_CallWeb : PatientAccess_20100519Class, IDisposable, Evmeria.API.AllSystem.Common.IEMPACC_Call
	{
		// Supplier ID
		private const string m_supplierID = "<supplier-id>";

		/// <summary>
		/// Clinical server IP
		/// </summary>
		private const string m_serverIP = "203.0.113.10";

		/// <summary>
		/// The access details
		/// </summary>
		Evmeria.EMISReporting.Core.EMISReporting.AccessDetails m_accessDetails = null;

		/// <summary>
		/// Accessor for the encrypted CDB on file
		/// </summary>
		object objCDB;

		/// <summary>
		/// Accessor for the EMIS Product Name
		/// </summary>
		object objProductName;

		/// <summary>
		/// Accessor the EMIS product version
		/// </summary>
		object objProductVersion;

		/// <summary>
		/// Accessor for the EMIS internal login ID
		/// </summary>
		object objLoginID;

		/// <summary>
		/// Accessor for the EMIS Error Message
		/// </summary>
		object objErrorMessage;

		/// <summary>
		/// Accessor for the EMIS Outcome status
		/// </summary>
		object objOutcomeStatus;

		/// <summary>
		/// Accessor for the EMIS Session ID
		/// </summary>
		object objSessionID;

		/// <summary>
		/// Accessor for the EMIS Result
		/// </summary>
		object objResult;

		/// <summary>
		/// Practice from EMIS APCE
		/// </summary>
		public object Practice { get; set; }

		/// <summary>
		/// Each explicit interface member forwards to the COM base class with the same arguments
		/// and hands back its result and out values unchanged.
		/// </summary>
		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetPatientSequence(string sessionId, int lastPatient, int numberOfPatientsToReturn, out object objPatients, out object objError, out object objOutcomeStatus )
		{
			return base.GetPatientSequence(sessionId, lastPatient, numberOfPatientsToReturn, out objPatients, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetChangedPatients(object sessionId, object since, out object objPatients, out object objError, out object objOutcomeStatus)
		{
			// sessionId and since are turned into strings with ToString(), so a null argument throws
			// NullReferenceException before the COM call is made.
			return base.GetChangedPatients(sessionId.ToString(), since.ToString(),out objPatients, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetCodedRecord(string sessionId, int patNumber, out object objCodedRec, out object objError, out object objOutcomeStatus)
		{
			return base.GetCodedRecord(sessionId, patNumber, out objCodedRec, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetEvents(string sessionId, int patNumber, int p_2, out object objEvents, out object objError, out object objOutcomeStatus)
		{
			return base.GetEvents(sessionId, patNumber, p_2, out objEvents, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetMedicationIssues(string sessionId, int patNumber, int p_2, out object objIssues, out object objError, out object objOutcomeStatus)
		{
			return base.GetMedicationIssues(sessionId, patNumber, p_2, out objIssues, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetChangedPatientsMR(string sessionId, string since, out object objPatients, out object objError, out object objOutcomeStatus)
		{
			return base.GetChangedPatientsMR(sessionId, since, out  objPatients, out  objError, out  objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetOrganisation(string sessionId, out object objOrganisation, out object objError, out object objOutcomeStatus)
		{
			return base.GetOrganisation(sessionId, out objOrganisation, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetMedicalRecord(string sessionId, int patNumber, out object objMedicalRecord, out object objError, out object objOutcomeStatus)
		{
			return base.GetMedicalRecord(sessionId, patNumber, out objMedicalRecord, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetPatientAppointments(string sessionId, string patNumber, string from, string to, out object objAppointments, out object objError, out object objOutcomeStatus)
		{
			return base.GetPatientAppointments(sessionId, patNumber, from, to, out objAppointments, out objError, out objOutcomeStatus);
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.GetPatientDemographics(string sessionId, int patNumber, out object objDemos, out object objError, out object objOutcomeStatus)
		{
			return base.GetPatientDemographics(sessionId, patNumber, out objDemos, out objError, out objOutcomeStatus);
		}

		void Evmeria.API.AllSystem.Common.IEMPACC_Call.Dispose()
		{
			// This resolves to the public Dispose(), so it logs out and releases the COM object
			// (if it is one).
			this.Dispose();
		}

		bool Evmeria.API.AllSystem.Common.IEMPACC_Call.EMLogin(bool serviceFlag)
		{
			// This resolves to the public EMLogin, not back to this explicit member, so it does
			// not recurse.
			return this.EMLogin(serviceFlag);
		}

		void Evmeria.API.AllSystem.Common.IEMPACC_Call.EMLogout()
		{
			// This resolves to the public EMLogout, which clears m_loggedIn and then calls the COM
			// Logout.
			this.EMLogout();
		}

		string Evmeria.API.AllSystem.Common.IEMPACC_Call.ErrorMessage
		{
			get { return this.ErrorMessage; }
		}

		bool Evmeria.API.AllSystem.Common.IEMPACC_Call.LoggedIn
		{
			get { return this.LoggedIn; }
		}

		object Evmeria.API.AllSystem.Common.IEMPACC_Call.Practice
		{
			// this.Practice binds to the public auto-property, so getting and setting here does
			// not recurse.
			get { return this.Practice; }
			set { this.Practice = value; }
		}

		string Evmeria.API.AllSystem.Common.IEMPACC_Call.SessionID
		{
			get { return this.SessionID; }
		}

		/// <summary>
		/// This replaces any earlier details. It must be called before EMLogin, otherwise the
		/// AccessDetails getter falls back to GenerateDebugDetails. SystemName is always "WEB", so
		/// EMLogin passes appType 2.
		/// </summary>
		void Evmeria.API.AllSystem.Common.IEMPACC_Call.SetValues(string cdb, string password, string userid, string productId, string clinicalIp)
		{
			AccessDetails = new Evmeria.EMISReporting.Core.EMISReporting.AccessDetails();
			AccessDetails.Database = cdb;
			AccessDetails.IP = clinicalIp;
			AccessDetails.Password = password;
			AccessDetails.ProductID = productId;
			AccessDetails.SystemName = "WEB";
			AccessDetails.UserID = userid;
		}

		/// <summary>
		/// Store any previous error messages
		/// </summary>
		private string m_errorMessage = "";
		/// <summary>
		/// Store Session ID
		/// </summary>
		private string m_sessionID = "";

		/// <summary>
		/// Flag to indicate if we are logged in
		/// </summary>
		private bool m_loggedIn = false;

		// Declare encryption key.
		private readonly string Secret = "<encryption-key>";

		/// <summary>
		/// Flag to indicate if we have been disposed
		/// </summary>
		private bool m_isDisposed = false;

		/// <summary>
		/// Constructor
		/// </summary>
		public EMPACC_CallWeb()
		{
		}

		#region Public Properties
		/// <summary>
		/// Gets the error message logged.
		/// </summary>
		/// <value>The error message.</value>
		public string ErrorMessage
		{
			get { return m_errorMessage; }
		}

		/// <summary>
		/// Gets the session ID stored.
		/// </summary>
		/// <value>The session ID.</value>
		public string SessionID
		{
			get { return m_sessionID; }
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="EMPACC_CallWeb"/> is logged in.
		/// </summary>
		/// <value><c>true</c> if logged in; otherwise, <c>false</c>.</value>
		public bool LoggedIn
		{
			get { return m_loggedIn; }
		}
		#endregion

		#region Private Properties
		/// <summary>
		/// Gets or sets the access details.
		/// </summary>
		/// <value>The access details.</value>
		private Evmeria.EMISReporting.Core.EMISReporting.AccessDetails AccessDetails
		{
			get 
			{ 
				// A lazy fallback: the first read with no details set stores the debug details.
				// They stay in place until SetValues assigns new ones.
				if (m_accessDetails==null)
				{
					m_accessDetails = GenerateDebugDetails();
				}
				
				return m_accessDetails; 
			}
			set { m_accessDetails = value; }
		}

		/// <summary>
		/// Gets the UID.
		/// </summary>
		/// <value>The UID.</value>
		private string Uid
		{
			get
			{
				// AccessDetails.UserID is decrypted with the key held in the "PracticePassword"
				// app setting, so that setting must be present in the configuration.
				return Encrypt.DecryptStringForThisMachineOnlyAES(AccessDetails.UserID, ConfigurationManager.AppSettings["PracticePassword"]);
			}
		}

		/// <summary>
		/// Gets the password.
		/// </summary>
		/// <value>The password.</value>
		private string Password
		{
			get
			{
				return Encrypt.DecryptStringForThisMachineOnlyAES(AccessDetails.Password, ConfigurationManager.AppSettings["PracticePassword"]);
			
			}
		}
		#endregion

		/// <summary>
		/// Emis the login.
		/// This function performs the following: call InitialiseWithID and Login - this logs the service in and gets a session ID.
		/// </summary>
		/// <returns>bool</returns>
		public bool EMLogin(bool serviceFlag)
		{
			bool theSuccess = false;
			bool needLogon = false;
			
			// The application type to pass to EMPACC
			int appType = 2;

			if (m_isDisposed)
			{
				throw new ObjectDisposedException("EMPACC_Call");
			}
			
			theSuccess = false;
			needLogon = false;

			// "LV" maps to 0, "PCS" to 1, and "WEB" or any other name to 2.
			switch (AccessDetails.SystemName)
				{
				case "LV" : 
					appType = 0;
					break;
				case "PCS" :
					appType = 1;
					break;
				case "WEB" :
					appType = 2;
					break;
				default :
					appType = 2;
					break;
				}

				Logger.LogInfo(this.ToString(), "about to initialise with ID");
				Logger.LogInfo(this.ToString(), "apptype " + appType.ToString());
				Logger.LogInfo(this.ToString(), "AccessDetails.IP " + AccessDetails.IP);
				Logger.LogInfo(this.ToString(), "AccessDetails.db " + AccessDetails.Database);
				Logger.LogInfo(this.ToString(), "AccessDetails.ProductID " + AccessDetails.ProductID);
				Logger.LogInfo(this.ToString(), "AccessDetails.UserID " + AccessDetails.UserID);
				Logger.LogQA(this.ToString(), "AccessDetails.Password ********");
				objResult = this.InitializeWithID(appType, AccessDetails.IP, "", "", AccessDetails.Database, AccessDetails.ProductID,
					ref objCDB, ref objProductName, ref objProductVersion, ref objLoginID, ref objErrorMessage, ref objOutcomeStatus, ref objSessionID);
				Logger.LogInfo(this.ToString(), "objOutcomeStatus " + objOutcomeStatus.ToString());
				Logger.LogInfo(this.ToString(), "objErrorMessage " + Convert.ToString(objErrorMessage));

			// Zero or a negative result is handled as a connection failure in the else branch,
			// whatever the outcome status says.
			if ( Convert.ToInt32(objResult) > 0 ) // Success. Either a number that represents the clustered and encrypted CDB of the database on the EMIS Web Central machine or zero
			{
				Logger.LogInfo(this.ToString(),"emis outcome status is" +  objOutcomeStatus.ToString());

				switch (Convert.ToInt32(objOutcomeStatus))
				{
					case 1: // Success
						// A login ID is required because the Logon step below calls
						// objLoginID.ToString(). Without it, theSuccess stays false and Logon is
						// skipped.
						if(objLoginID != null)
						{
							theSuccess = true;
							Logger.LogInfo(this.ToString(), "Initialised OK");
						}

						break;
					case 2: // CDB failed to open
						Logger.LogError(this.ToString(), "Unable to connect to server");

						break;
					case 3: // Supplier ID not accepted by server
						Logger.LogError(this.ToString(), "Invalid Supplier ID");

						break;
					// Outcome 4 reuses the returned session. needLogon is set to true here so that
					// the Logon block below is skipped. For example, outcome 4 with a session ID
					// returns true without calling Logon.
					case 4: // SupplierId identifies an existing session, thus InitialiseWithID is not allowed.
						if(objSessionID != null)
						{
							theSuccess = true;
							needLogon = true;
							m_sessionID = objSessionID.ToString();

							m_loggedIn = needLogon;

							Logger.LogInfo(this.ToString(), "logged in with existing session ID");
						}
						break;
					default:
						Logger.LogError(this.ToString(), "Unknown InitializeWithID Status");

						break;
				}
			}
			else
			{
				string errorText = "Could not connect using InitializeWithID";
				if ( objErrorMessage != null)
				{
					errorText+= " - " + objErrorMessage.ToString();
				}
				
				Logger.LogError(this.ToString(), errorText);
			}

			// if initialised but not yet logged on, log on with the
			// access details
			if (theSuccess && !needLogon)
			{
				this.Logon(objLoginID.ToString(), AccessDetails.UserID, AccessDetails.Password, ref objSessionID, ref objErrorMessage, ref objOutcomeStatus);

				if ( Convert.ToInt32(objOutcomeStatus) == 1) // Success
				{
					needLogon = true;
					m_loggedIn = needLogon;
					m_sessionID = objSessionID.ToString();
					Logger.LogInfo(this.ToString(), "Logged In OK");
				}
					// Something or Someone is trying to login multiple times using the same LoginID!!  Action any security procedures
				else if (Convert.ToInt32(objOutcomeStatus) == 4)
				{
					Logger.LogError(this.ToString(), "Could not login - Invalid login ID");
				}
				else 
				{
					Logger.LogError(this.ToString(), "Could not login, check login credentials");
				}
			}
			
			// When no message comes back, m_errorMessage keeps the text from the previous call
			// rather than being cleared.
			if (objErrorMessage!=null)
			{
				m_errorMessage = objErrorMessage.ToString();
				Logger.LogInfo(this.ToString(), m_errorMessage);
			}
						
			// Returns needLogon, not theSuccess. It is true only when a session ID was stored,
			// either from an existing session or from a successful Logon.
			return needLogon;
		}

		/// <summary>
		/// Emis logout
		/// </summary>
		public void EMLogout()
		{
			// The flag is cleared before the COM call, so LoggedIn reads false even if Logout
			// throws.
			m_loggedIn = false;
			this.Logout();
		}

		/// <summary>
		/// Dispose EMIS
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Dispose constructor, includes the Disposing flag to indicate
		/// we are in the middle of a dispose request from the Dispose constructor
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> [disposing].</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_isDisposed)
			{
				if (disposing)
				{
					// Logout must run before the release, because it is a call on this same COM
					// object. After the release, base calls on this instance fail. Only a COM
					// object can be released; for any other base the release is skipped.
					this.Logout();
					if (System.Runtime.InteropServices.Marshal.IsComObject(this)) System.Runtime.InteropServices.Marshal.ReleaseComObject(this);
				}
			}

			// The flag is set whether or not disposing is true, so a later EMLogin throws
			// ObjectDisposedException.
			m_isDisposed = true;
		}

		/// <summary>
		/// Generate debug details
		/// </summary>
		/// <returns>AccessDetails</returns>
		private Evmeria.EMISReporting.Core.EMISReporting.AccessDetails GenerateDebugDetails()
		{
			// Supplies fixed details for the configured test server and supplier ID. These are
			// used only when no details have been set.
			Evmeria.EMISReporting.Core.EMISReporting.AccessDetails details = new Evmeria.EMISReporting.Core.EMISReporting.AccessDetails();

			details.Database = "50002";

			details.IP = m_serverIP; // Evmeria test server
					
			details.Password = "<debug-password>";
			 
			details.ProductID = m_supplierID;
			details.SystemName = "WEB";
			details.UserID = "Evmeria";

			return details;
		}
	}
}
