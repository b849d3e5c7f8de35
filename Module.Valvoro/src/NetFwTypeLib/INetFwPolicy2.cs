/*
 * COM interface for the firewall policy, exposing only the rule collection used to find and add
 * rules.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NetFwTypeLib
{
	[Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
	[TypeIdentifier]
	[ComImport]
	public interface INetFwPolicy2
	{
		INetFwRules Rules { [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
