/*
 * Enumerable COM rule collection with Add to register a rule and Item to fetch one by name.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	[Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	[TypeIdentifier]
	[ComImport]
	public interface INetFwRules : IEnumerable
	{
		// Methods
		[DispId(2)]
		void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);
	
		/// <summary>
		/// Throws when no rule has the name, which the module uses to decide whether to add.
		/// </summary>
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Interface)]
		INetFwRule Item([In, MarshalAs(UnmanagedType.BStr)] string Name);
	}
}
