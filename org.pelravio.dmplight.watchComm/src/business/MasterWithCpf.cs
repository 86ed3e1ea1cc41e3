/*
 * Holds one master user's record for COM clients: an identifier, card and password kept at fixed
 * widths, four permission flags, and a responsible identifier. The fixed-width setters left-pad
 * with '0' and keep the leftmost characters.
 */
using System;
using System.Runtime.InteropServices;

namespace org.pelravio.dmplight.watchComm.business
{
	/// <summary>
	/// The fixed GUID gives COM clients a stable class identity, and AutoDual exposes the
	/// properties through a dual class interface.
	/// </summary>
	[Guid("847DDB2C-42ED-4964-B370-951BDF6058DA")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class MasterWithCpf
	{
		private String _Cpf;
		private String _Card;
		private String _Password;
		private Boolean _hasTechniquesProgrammingPermission;
		private Boolean _hasDataAndTimePermission;
		private Boolean _hasPenDriveProgrammingPermission;
		private Boolean _hasBobbinChangePermission;
		private String _responsibleCPF;

		public String Cpf
		{
			get { return _Cpf; }
			// Example: "123" becomes "000000000123", and a 14-character value loses its last two
			// characters. A null value throws NullReferenceException.
			set { _Cpf = value.PadLeft(12, char.Parse("0")).Substring(0, 12); }
		}

		public String Card
		{
			get { return _Card; }
			// Same rule at width 20, so a 25-character card keeps its first 20 characters.
			set { _Card = value.PadLeft(20, char.Parse("0")).Substring(0, 20); }
		}

		public String Password
		{
			get { return _Password; }
			// Example: "42" is stored as "000042".
			set { _Password = value.PadLeft(6, char.Parse("0")).Substring(0, 6); }
		}

		public Boolean HasTechniquesProgrammingPermission
		{
			get { return _hasTechniquesProgrammingPermission; }
			set { _hasTechniquesProgrammingPermission = value; }
		}

		public Boolean HasDataAndTimePermission
		{
			get { return _hasDataAndTimePermission; }
			set { _hasDataAndTimePermission = value; }
		}

		public Boolean HasPenDriveProgrammingPermission
		{
			get { return _hasPenDriveProgrammingPermission; }
			set { _hasPenDriveProgrammingPermission = value; }
		}

		public Boolean HasBobbinChangePermission
		{
			get { return _hasBobbinChangePermission; }
			set { _hasBobbinChangePermission = value; }
		}

		public string ResponsibleCPF
		{
			get { return _responsibleCPF; }
			// Stored as given, without the padding that Cpf applies.
			set { _responsibleCPF = value; }
		}
	}
}
