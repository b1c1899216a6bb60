/*
 * Fires a startup trigger at most once per initialization, depending on the binder's kind. Boot
 * fires when running as a service, Login for the user running the process, and UserLogin only for
 * a user in the binder's list. Initialized copies the user list and clears the fired flag before
 * Enabled checks it. Evaluating instead reads the owner of a named process through WMI and tests
 * that owner against the Login and UserLogin rules.
 */
using System;
using System.Collections.Generic;
using System.Management;
using BelveNex.Triggers.Runtime;
using BelveNex.Triggers.Stock.Binders;

namespace BelveNex.Triggers.Stock.Runtime.Instances
{
	public class StartupInstance : TriggerInstance
	{
		#region Fields (2) 

		/// <summary>
		/// Set when Enabled fires; blocks further firing until the next Initialized.
		/// </summary>
		private bool _AlreadyFired;
		private List<String> _Users;

		#endregion Fields 

		#region Constructors (1) 

		public StartupInstance()
		{
			_Users = new List<string>();

			Initialized += StartupInstance_Initialized;
			Evaluating += StartupInstance_Evaluating;
			Enabled += StartupInstance_Enabled;
		}

		#endregion Constructors 

		#region Properties (1) 

		private StartupBinder StartupBinder
		{
			get { return (StartupBinder)Binder; }
		}

		#endregion Properties 

		#region Methods (5) 

		// Private Methods (4) 

		private void StartupInstance_Initialized(object sender, InstanceInitializedEventArgs args)
		{
			_AlreadyFired = false;

			_Users.Clear();
			_Users.AddRange(StartupBinder.UserList);
		}

		private void StartupInstance_Enabled(object sender, InstanceEnabledEventArgs args)
		{
			if (IsInImmediateMode)
				return;

			if (_AlreadyFired)
				return;

			// As a service only Boot fires, with an empty Username; outside a service Boot never
			// fires.
			if (IsRunningAsService)
			{
				if (StartupBinder.StartupType == StartupTriggerType.Boot)
				{
					_AlreadyFired = true;
					FireTrigger(new FiringParameters() { {"Username", string.Empty} });
				}
			}
			else
			{
				if (StartupBinder.StartupType != StartupTriggerType.Boot)
				{
					WindowsUser user = WindowsUser.GetCurrent();

					if (StartupBinder.StartupType == StartupTriggerType.Login)
					{
						_AlreadyFired = true;
						FireTrigger(new FiringParameters() { {"Username", user.Username} });
					}
					else if (StartupBinder.StartupType == StartupTriggerType.UserLogin)
					{
						foreach (string username in _Users)
						{
							// Fires for the first list entry that matches either the full or the
							// short name.
							if (user.EqualsUser(username))
							{
								_AlreadyFired = true;
								FireTrigger(new FiringParameters() { {"Username", user.Username} });
								break;
							}
						}
					}
				}
			}
		}

		private void StartupInstance_Evaluating(object sender, EvaluateConditionEventArgs args)
		{
			args.Status = EvaluationResult.Unsatisfied;

			string username = string.Empty;
			string domain = string.Empty;

			// Find the owner of the agent process
			string[] fields = new string[] { "Handle", "ProcessId" };
			// Queries WMI for processes with that image name and calls GetOwner on each; a return
			// of 0 means the two slots hold user and domain. With several processes the last
			// successful owner wins, and with none both stay empty.
			var query = new SelectQuery("Win32_Process", "Name = 'bpaem.exe'", fields);
			using (var searcher = new ManagementObjectSearcher(query))
			{
				using (var results = searcher.Get())
				{
					foreach (ManagementObject result in results)
					{
						object[] argList = new object[2];
						uint returnCode = (uint)result.InvokeMethod("GetOwner", argList);  

						if (returnCode == 0)
						{
							username = (string)argList[0];
							domain = (string)argList[1];
						}
					}
				}
			}

			// Login is satisfied even when no owner was found, with an empty Username; Boot is
			// never satisfied here.
			if (StartupBinder.StartupType == StartupTriggerType.Login)
			{
				args.Status = EvaluationResult.Satisfied;
				args.Parameters = new EvaluationParameters() { { "Username", username } };
			}
			else if (StartupBinder.StartupType == StartupTriggerType.UserLogin)
			{
				var owner = new WindowsUser() {Username = username, CanonicalUsername = domain + "\\" + username};
				foreach (string user in _Users)
				{
					if (owner.EqualsUser(user))
					{
						args.Status = EvaluationResult.Satisfied;
						args.Parameters = new EvaluationParameters() {{"Username", username}};
						break;
					}
				}
			}
		}


		/// <summary>
		/// Holds a full and a short user name for case-insensitive comparison against list entries.
		/// </summary>
		private class WindowsUser
		{
			public String CanonicalUsername;
			public String Username;

			/// <summary>
			/// Username is the part after the last backslash, so "DOMAIN\bob" gives "bob", or the whole
			/// name when it has none; it stays null when the identity could not be read.
			/// </summary>
			public static WindowsUser GetCurrent()
			{
				string username;
				string user = null;

				try
				{
					// Any exception while reading the identity leaves both names null.
					username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
				}
				catch
				{
					username = null;
				}

				if (username != null)
				{
					var x = username.LastIndexOf('\\');

					user = username.Substring(x + 1);
				}

				return new WindowsUser() {Username = user, CanonicalUsername = username};
			}

			/// <summary>
			/// Compares with InvariantCultureIgnoreCase; a null argument matches only when the
			/// compared name is also null.
			/// </summary>
			public bool EqualsUser(String user)
			{
				return String.Equals(user, CanonicalUsername, StringComparison.InvariantCultureIgnoreCase)
				       || String.Equals(user, Username, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		/// <summary>
		/// Detaches the handlers attached in the constructor.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			Initialized -= StartupInstance_Initialized;
			Evaluating -= StartupInstance_Evaluating;
			Enabled -= StartupInstance_Enabled;
		}

		#endregion Methods
	}
}
