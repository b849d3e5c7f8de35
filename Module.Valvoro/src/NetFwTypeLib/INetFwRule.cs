/*
 * COM interface for a firewall rule, declaring only the properties the module sets. Each property
 * maps to a dispatch ID, and strings are marshalled as BSTR.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NetFwTypeLib
{
	[Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
	[TypeIdentifier]
	[ComImport]
	public interface INetFwRule
	{
		// Properties
		string Name { [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

		string Description { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

		string ApplicationName { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

		/// <summary>
		/// Interface types are given as text; the module sets "All".
		/// </summary>
		string InterfaceTypes { [DispId(13)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(13)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

		bool Enabled { [DispId(14)] get; [DispId(14)] [param: In] set; }

		/// <summary>
		/// Takes NET_FW_ACTION_ values; the module sets ALLOW.
		/// </summary>
		NET_FW_ACTION_ Action { [DispId(18)] get; [DispId(18)] [param: In] set; }

	}
}
