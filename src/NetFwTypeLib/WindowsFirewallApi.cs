/*
 * Managed declarations of the Windows Firewall COM types needed to read and change firewall rules.
 * INetFwPolicy2 exposes the rule collection through Rules; INetFwRules adds, removes and looks up
 * INetFwRule objects; each rule exposes its name, description, application name, direction,
 * interface types, enabled flag and action. Strings cross the boundary as BSTR.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace NetFwTypeLib
{
    #region Enums

    /// <summary>
    /// Implicit numbering gives BLOCK 0, ALLOW 1 and MAX 2.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_ACTION_")]
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK,
        NET_FW_ACTION_ALLOW,
        NET_FW_ACTION_MAX
    }

    /// <summary>
    /// Numbering starts at 1, so IN is 1, OUT 2 and MAX 3, and no member has the value 0.
    /// </summary>
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
	public enum NET_FW_RULE_DIRECTION_
	{
		NET_FW_RULE_DIR_IN = 1,
		NET_FW_RULE_DIR_OUT,
		NET_FW_RULE_DIR_MAX
	}

	#endregion

	#region Interfaces
    [TypeIdentifier, Guid("98325047-C671-4174-8D81-DEFCD3F03186")]
    [ComImport]
    public interface INetFwPolicy2
    {
        INetFwRules Rules
        {
            // DispId values are the dispatch identifiers of the native members and must match
            // them; a property's getter and setter share one id.
            [DispId(7)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [TypeIdentifier, Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    [ComImport]
    public interface INetFwRule

    {
        string Name
        {
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;

			[DispId(1)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		string Description
		{
			[DispId(2)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(2)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		string ApplicationName
		{
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(3)]
			[param: In, MarshalAs(UnmanagedType.BStr)]
			set;
		}

		NET_FW_RULE_DIRECTION_ Direction
		{
            [DispId(11)]
            get;
            [DispId(11)]
            [param: In]
            set;
		}

		string InterfaceTypes
		{
			[DispId(13)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
            [DispId(13)]
            [param: In, MarshalAs(UnmanagedType.BStr)]
            set;
		}

		bool Enabled
		{
			[DispId(14)]
			get;
            [DispId(14)]
            [param: In]
            set;
		}

		NET_FW_ACTION_ Action
		{
			[DispId(18)]
			get;
            [DispId(18)]
            [param: In]
            set;
		}
	}

	/// <summary>
	/// Inheriting the non-generic IEnumerable lets callers iterate the rules with foreach, but each
	/// element comes back as object and needs a cast to INetFwRule.
	/// </summary>
	[TypeIdentifier]
	[Guid("9C4C6277-5027-441E-AFAE-CA1F542DA009")]
	[ComImport]
	public interface INetFwRules : IEnumerable
    {
        [DispId(2)]
        void Add([In][MarshalAs(UnmanagedType.Interface)] INetFwRule rule);
        /// <summary>
        /// Remove and Item both take a rule's Name, so the name is the key for finding or deleting
        /// a rule in this collection.
        /// </summary>
        [DispId(3)]
        void Remove([In][MarshalAs(UnmanagedType.BStr)] string Name);
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetFwRule Item([In][MarshalAs(UnmanagedType.BStr)] string Name);
    }

	#endregion
}
