/*
 * Declares the COM add-in interface and its connect and disconnect mode enums locally, without
 * the extensibility interop assembly. The interface keeps the type library's GUID, so Office
 * finds it on the add-in object.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
    /// <summary>
    /// Members take the values 0 to 5 in declaration order, which must match the COM enum's values.
    /// </summary>
    [Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup,
        ext_cm_Startup,
        ext_cm_External,
        ext_cm_CommandLine,
        ext_cm_Solution,
        ext_cm_UISetup
    }

    [Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown,
        ext_dm_UserClosed,
        ext_dm_UISetupComplete,
        ext_dm_SolutionClosed
    }

    /// <summary>
    /// The host calls methods by the DispIds 1 to 5, so each method must keep its DispId.
    /// Application and AddInInst arrive as IDispatch objects.
    /// </summary>
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    public interface IDTExtensibility2
    {
        [DispId(1)]
        void OnConnection([In][MarshalAs(UnmanagedType.IDispatch)] object Application, [In] ext_ConnectMode ConnectMode, [In][MarshalAs(UnmanagedType.IDispatch)] object AddInInst, [In] ref Array custom);

        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode RemoveMode, [In] ref Array custom);

        [DispId(3)]
        void OnAddInsUpdate([In] ref Array custom);

        [DispId(4)]
        void OnStartupComplete([In] ref Array custom);

        [DispId(5)]
        void OnBeginShutdown([In] ref Array custom);
    }
}
