/*
 * Declares COM interop views of the Windows Firewall API: a policy object exposes its rule
 * collection, and rules can be added to it or removed from it by name. TypeIdentifier marks these
 * as embedded interop types, so they are matched to the registered type library by Guid. Each
 * member is reached through COM, so the Guid and DispId values must match that library.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NetFwTypeLib
{

	/// <summary>
	/// Enumerable collection of firewall rules, obtained from INetFwPolicy2.Rules.
	/// </summary>
	[ComImport, Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009"), TypeIdentifier]
	public interface INetFwRules : IEnumerable
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
		void Add([In, MarshalAs(UnmanagedType.Interface)] INetFwRule rule);
		/// <summary>
		/// Removes a rule by its Name as a BSTR string rather than by object reference.
		/// </summary>
		[DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
		void Remove([In, MarshalAs(UnmanagedType.BStr)] string Name);

	}

	/// <summary>
	/// Policy object whose only declared member is the rule collection.
	/// </summary>
	[ComImport, Guid("98325047-C671-4174-8D81-DEFCD3F03186"), TypeIdentifier]
	public interface INetFwPolicy2
	{
		[DispId(7)]
		INetFwRules Rules { [MethodImpl(MethodImplOptions.InternalCall), DispId(7)][return: MarshalAs(UnmanagedType.Interface)] get; }

	}

	/// <summary>
	/// A single rule. Callers set its name, description, application path, interface types, enabled
	/// flag and action before passing it to INetFwRules.Add.
	/// </summary>
	[ComImport, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2"), TypeIdentifier]
	public interface INetFwRule
	{
		[DispId(1)]
		string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(1)][return: MarshalAs(UnmanagedType.BStr)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(1)][param: In, MarshalAs(UnmanagedType.BStr)]set; }

		[DispId(2)]
		string Description { [MethodImpl(MethodImplOptions.InternalCall), DispId(2)][return: MarshalAs(UnmanagedType.BStr)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(2)][param: In, MarshalAs(UnmanagedType.BStr)]set; }

		[DispId(3)]
		string ApplicationName { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)][return: MarshalAs(UnmanagedType.BStr)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(3)][param: In, MarshalAs(UnmanagedType.BStr)]set; }

		[DispId(13)]
		string InterfaceTypes { [MethodImpl(MethodImplOptions.InternalCall), DispId(13)][return: MarshalAs(UnmanagedType.BStr)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(13)][param: In, MarshalAs(UnmanagedType.BStr)]set; }

		[DispId(14)]
		bool Enabled { [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(14)][param: In]set; }

		[DispId(18)]
		NET_FW_ACTION_ Action { [MethodImpl(MethodImplOptions.InternalCall), DispId(18)]get; [MethodImpl(MethodImplOptions.InternalCall), DispId(18)][param: In]set; }

	}

	/// <summary>
	/// Values are numbered implicitly: BLOCK is 0, ALLOW is 1 and MAX is 2. These integers cross
	/// the COM boundary, so the order must not change.
	/// </summary>
	[TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
	public enum NET_FW_ACTION_
	{
		NET_FW_ACTION_BLOCK,
		NET_FW_ACTION_ALLOW,
		NET_FW_ACTION_MAX
	}
}
