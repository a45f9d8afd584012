/*
 * Serves one OPC Data Access group of items to a COM client. Clients add, validate and remove
 * items, change their active state, client handles and requested types, read and write them
 * synchronously or through queued asynchronous transactions, and change the group's own state.
 * Items live in m_items, keyed by server handle, and each points at a cached property whose ID is
 * subscribed and unsubscribed through OPCServer.Proxy as items come and go. A foreground thread
 * started in the constructor wakes every UpdateRate milliseconds and pushes changed active items
 * through SendRefresh, OnDataChanged and InvokeCallback to the client's IOPCDataCallback.
 * Asynchronous reads, writes and refreshes register a Transaction with its completion delegate in
 * m_requests under locker, run on the thread pool, and remove that transaction when they reply, so
 * a Cancel2 that removes it first suppresses a read or write completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

using MinoVel.OPC.Infrastructure;

using MinoVel.OPCDA_;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;
using static MinoVel.OPCDA_.ComUtils;
using PropertyValue = MinoVel.Infrastructure.Common.PropertyValue;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;

namespace MinoVel.OPCDA_s
{
    /// <summary>
    /// Implements the Group object for the local server.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [GuidAttribute("0ebbc5b7-7e9b-4b46-900a-d5972c7311ed")]
    [ProgId("Rotor_service_group")]
    [ComVisible(true)]
    public class Group : ConnectionPointContainer, IOPCItemMgt, IOPCSyncIO, IOPCAsyncIO2, IOPCGroupStateMgt
    {
        #region Constructors

        /// <summary>
        /// The object initialization.
        /// </summary>
        /// <param name="server">The server that owns the group object.</param>
        /// <param name="name">The name of the group.</param>
        /// <param name="handle">The handle assigned to the group by the server.</param>
        /// <param name="lcid">The locale.</param>
        /// <param name="timebias">The time zone.</param>
        /// <param name="state">The initial state of the group.</param>

        public Group(OPCServer server, string name, int handle, int lcid, int timebias, GroupState state)
        {
            // defines the interfaces supported by the group.
            RegisterInterface(typeof(MinoVel.OPCDA_.IOPCDataCallback).GUID);

            // Locale and time bias are kept in fields here, apart from the GroupState, so GetState
            // and SetState report and change them directly; update rate, active flag, deadband and
            // client handle stay in m_state.
            m_server = server;
            m_name = name;
            m_serverHandle = handle;
            m_lcid = lcid;
            m_timebias = timebias;
            m_state = state;
            // The client handle is mirrored in m_clientHandle because InvokeCallback and
            // OnWriteComplete pass this field to the client; GetState and SetState copy between
            // the two so they agree.
            m_clientHandle = state.ClientHandle;
            // The polling thread starts as soon as the group exists, before any item is added. As
            // a foreground thread it keeps the process alive until SetRemoved makes GroupCycle
            // leave its loop.
            groupThread = new Thread(GroupCycle) { IsBackground = false };
            groupThread.Start();
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Частота в милисекундах с которой идет обмен данных между клиентом и сервером
        /// </summary>
        public const int MinUpdateRate = 100;

        /// <summary>
        /// Поток, который по таймеру проверяет значения последних обновленных тегов и отправляет новые значения
        /// </summary>
        private Thread groupThread;

        #endregion

        #region Private Methods
        /// <summary>
        /// Сам метод по таймеру проверяет значения тегов и отправляет изменившиеся
        /// </summary>
        private void GroupCycle()
        {
            // The removed flag is checked once per pass, before the sleep, so after SetRemoved the
            // thread still finishes its current sleep and runs one more SendChanged before it
            // exits.
            while (!m_state.removed)
            {
                // UpdateRate is read again on every pass, so a new rate from SetState applies from
                // the next sleep. SetState keeps new rates at no less than MinUpdateRate; a rate
                // of 250 gives roughly a 250 ms cycle plus the time SendChanged takes.
                Thread.Sleep(m_state.UpdateRate);
                // Nothing is sent on a pass where the group is inactive, callbacks are disabled,
                // no changed item is active or no sink is advised; SendRefresh checks each of
                // these.
                SendChanged();
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the group.
        /// </summary>
        /// <value>The name of the group.</value>
        public String Name { get { return m_name; } }

        /// <summary>
        /// Gets the unique handle assigned to the group by the server.
        /// </summary>
        /// <value>The server handle.</value>
        public int ServerHandle { get { return m_serverHandle; } }

        #endregion

        #region ConnectionPoint Overrides

        /// <summary>
        /// Called when an connection is made to a sink.
        /// </summary>
        /// <param name="riid">A GUID representing the connection interface identifier.</param>
        public override void OnAdvise(Guid riid)
        {
            // The handler is a delegate to OnDataChanged. SendRefresh copies this field before
            // sending and Refresh2 stores it with its transaction, so data change callbacks flow
            // only while a sink is advised.
            m_dataChanged = new DataChangedEventHandler(OnDataChanged);
        }

        /// <summary>
        /// Called when an connection is broken to a sink.
        /// </summary>
        /// <param name="riid">A GUID representing the connection interface identifier.</param>
        public override void OnUnadvise(Guid riid)
        {
            // Clearing the handler makes later SendRefresh calls skip the send. A Refresh2
            // transaction that is already in m_requests keeps the delegate stored with it.
            m_dataChanged = null;
        }

        #endregion

        #region IOPCItemMgt Members

        /// <summary>
        /// Sets the active state for a group of items.
        /// </summary>
        /// <param name="dwCount">The number of items.</param>
        /// <param name="phServer">An array of server handles assigned to the items. Must contain dwCount entries.</param>
        /// <param name="bActive">TRUE to activate the items; FALSE to deactivate the items.</param>
        /// <param name="ppErrors"> The array of item level errors.</param>
        public void SetActiveState(int dwCount, int[] phServer, bool bActive, out IntPtr ppErrors)
        {
            // errors holds one HRESULT per handle. It stays zero (S_OK) unless the handle is
            // unknown, and it is copied into CoTaskMem memory that the COM caller owns and frees.
            int[] errors = new int[dwCount];

            // An empty call or a null handle array is rejected as a whole before any item changes.
            // The rejection is thrown as a COM exception rather than reported per item.
            if (dwCount == 0 || phServer == null)
            {
               
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetActiveState(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + bActive.ToString() + ", out) error: E_INVALIDARG.");
                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            try
            {
                for (int ii = 0; ii < dwCount; ii++)
                {
                    // m_items is keyed by server handle. The null check below is how an unknown
                    // handle is detected, and such a handle affects only its own slot.
                    Item item = m_items[phServer[ii]];

                    if (item != null)
                    {
                        // Only the item's own flag changes. SendRefresh and Refresh2 filter on it,
                        // so an inactive item drops out of data changes and refreshes, but the
                        // synchronous Read still returns it.
                        item.Active = bActive;
                    }
                    else
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                    }
                }

                // The error block is allocated only after the loop, so an exception while changing
                // items is thrown before any memory is handed out.
                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetActiveState(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + bActive.ToString() + ", out) error: " + e.Message);
                // Any exception, including the OutOfMemoryException above, is logged and converted
                // by OPCServer.CreateException into the exception the COM caller receives.
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Adds one or more items to the group.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="pItemArray">An array of OPCITEMDEF.</param>
        /// <param name="ppAddResults">An array of OPCITEMRESULT that provides the server handles.</param>
        /// <param name="ppErrors">An array of per item return codes.</param>
        public void AddItems(
            int dwCount,
            OPCITEMDEF[] pItemArray,
            out IntPtr ppAddResults,
            out IntPtr ppErrors)
        {
            // The caller's callback setting is saved here so that the finally block can restore it
            // however the method ends, including the E_INVALIDARG rejection below.
            bool callback_enabled = m_callback_enabled;

            // On adding items, OPC-Client gets Update Event if callbacks are enabled (is this VB6 specialty?).
            // Just to avoid errors, we disable callbacks before and restoring their state after adding item.
            m_callback_enabled = false;

            try
            {
                int[] errors = new int[dwCount];
                List<Guid> subscribe = new List<Guid>();

                // This check sits inside the outer try, so callbacks are re-enabled even when the
                // arguments are rejected.
                if (dwCount == 0 || pItemArray == null)
                {
                    OpcDebug.debug(this, "OPC Group: IOPCItemMgt.AddItems(" + dwCount.ToString() + ", " + pItemArray?.ToString() + ", out, out) error: ResultIDs.E_INVALIDARG");
                    throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
                }

                try
                {
                    // items holds one entry per definition, rejected ones included, so the results
                    // loop can write a row for every index in step with errors.
                    Item[] items = new Item[dwCount];
                    List<Item> newitems = new List<Item>(dwCount);


                    // Both output blocks are CoTaskMem so the COM caller can free them. If either
                    // allocation fails, both are freed before the exception; freeing a zero
                    // pointer does nothing.
                    ppAddResults = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(OPCITEMRESULT)) * dwCount);
                    ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);
                    if (ppAddResults == IntPtr.Zero || ppErrors == IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(ppAddResults);
                        Marshal.FreeCoTaskMem(ppErrors);
                        throw new OutOfMemoryException();
                    }

                    // ptr walks the result block one OPCITEMRESULT at a time during the second
                    // loop.
                    IntPtr ptr = ppAddResults;

                    for (int ii = 0; ii < items.Length; ii++)
                    {
                        OPCITEMDEF itemdef = pItemArray[ii];
                        // A fresh Item is created even for a definition that will be rejected. Its
                        // ServerHandle is then never assigned here, yet it is still copied into
                        // hServer for that row.
                        Item item = new Item();

                        items[ii] = item;

                        // A null or empty item ID gives E_INVALIDARG for that slot only; the
                        // remaining definitions are still processed.
                        if ((itemdef.szItemID == null) || (itemdef.szItemID.Length == 0))
                        {
                            errors[ii] = (int)ResultIDs.E_INVALIDARG;
                            continue;
                        }

                        item.ItemName = itemdef.szItemID;
                        item.ItemPath = itemdef.szAccessPath;
                        item.ClientHandle = itemdef.hClient;
                        // The server handle is the item's hash code. It is the key under which
                        // m_items stores the item, and the value the client passes back in every
                        // later call.
                        item.ServerHandle = item.GetHashCode();
                        item.Active = itemdef.bActive;
                        // ReqType records the VARIANT type the client asked for, converted through
                        // OPCConverter. SetDatatypes can change it later.
                        item.ReqType = OPCConverter.GetType((VarEnum)itemdef.vtRequestedDataType);

                        // The item must already exist in OPCServer.Cache. An unknown ID gives
                        // E_UNKNOWNITEMID, and the item is neither stored nor subscribed.
                        NodeProperty node_prop = OPCServer.Cache.GetItem(itemdef.szItemID);
                        if (node_prop != null)
                        {
                            item.PropertyRef = node_prop;
                            item.OriginalType = TypeHelper.GetType(node_prop.DataType);
                            // Only properties of accepted items are collected. They are subscribed
                            // together in one Proxy call after all results are written.
                            subscribe.Add(item.PropertyRef.Id);
                        }
                        else
                        {

                            errors[ii] = (int)ResultIDs.E_UNKNOWNITEMID;
                            continue;
                        }

                        // The accepted item is stored under its server handle through
                        // AddIfNotContains. From then on it is visible to the polling thread and
                        // the other methods.
                        m_items.AddIfNotContains(item.ServerHandle, item);
                        newitems.Add(item);
                    }

                    // populate the results.
                    for (int ii = 0; ii < items.Length; ii++)
                    {
                        OPCITEMRESULT result = new OPCITEMRESULT();
                        Item item = items[ii];

                        // hServer is written for every row, failed ones included, so the block has
                        // exactly dwCount entries.
                        result.hServer = item.ServerHandle;

                        // Rows with an error keep the zeroed canonical type and access rights of a
                        // new OPCITEMRESULT. Accepted rows get the property's type mapped through
                        // OPCConverter, and read access plus write access unless the property is
                        // read-only.
                        if (errors[ii] == 0)
                        {

                            // return the canonical type.
                             result.vtCanonicalDataType = (short)OPCConverter.GetType(Type.GetTypeCode(TypeHelper.GetType(item.PropertyRef.DataType)));

                            // этот тег только для чтения или нет
                            result.dwAccessRights = item.PropertyRef.ReadOnly ? (int)OPCACCESSRIGHTS.OPC_READABLE : ((int)OPCACCESSRIGHTS.OPC_READABLE | (int)OPCACCESSRIGHTS.OPC_WRITEABLE);
                        }
                        // fDeleteOld is false because the target is freshly allocated memory that
                        // holds no earlier structure to release.
                        Marshal.StructureToPtr((object)result, ptr, false);
                        ptr = IntPtr.Add(ptr, Marshal.SizeOf(typeof(OPCITEMRESULT)));
                    }

                    // Errors go out after all result rows. For example, definitions [valid, empty
                    // ID, unknown ID] give errors [S_OK, E_INVALIDARG, E_UNKNOWNITEMID], and only
                    // the first ID is subscribed.
                    Marshal.Copy(errors, 0, ppErrors, errors.Length);

                    // Subscription happens only after both output blocks are filled, with the
                    // property IDs of the accepted items in definition order.
                    OPCServer.Proxy.Subscribe(subscribe);
                }
                catch (Exception e)
                {
                    OpcDebug.debug(this, "OPC Group: IOPCItemMgt.AddItems(" + dwCount.ToString() + ", " + pItemArray?.ToString() + ", out, out) error: " + e.Message);
                    throw OPCServer.CreateException(e);
                }
            }
            finally
            {
                // The saved setting is restored, so a client that had disabled callbacks stays
                // disabled and one that had enabled them is enabled again.
                m_callback_enabled = callback_enabled;
            }
        }

        /// <summary>
        /// Отправка одним пакетом тегов, значения которых изменились
        /// </summary>
        private void SendChanged()
        {
            // ValuesToList with the Changed() predicate collects the items that report a change.
            // SendRefresh then keeps the active ones and sends them as one data change batch.
            SendRefresh(m_items.ValuesToList(i => i.Changed()));
        }

        /// <summary>
        /// Sets the client handles for the items.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="phServer"></param>
        /// <param name="phClient"></param>
        /// <param name="ppErrors"></param>
        public void SetClientHandles(
            int dwCount,
            int[] phServer,
            int[] phClient,
            out IntPtr ppErrors)
        {
            int[] errors = new int[dwCount];


            // Both arrays must be present. Each array is indexed up to dwCount inside the try, so
            // an array that is too short throws there and is reported through CreateException.
            if (dwCount == 0 || phServer == null || phClient == null)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetClientHandles(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + phClient?.ToString() + ", out) started.");

                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            try
            {
                for (int ii = 0; ii < dwCount; ii++)
                {
                    // Like the other handle-based methods, the loop relies on m_items giving null
                    // for an unknown handle and records E_INVALIDHANDLE for that slot.
                    Item item = m_items[phServer[ii]];

                    if (item != null)
                    {
                        // Only the client handle changes. The server handle, and with it the
                        // item's key in m_items, stays the same.
                        item.ClientHandle = phClient[ii];
                    }
                    else
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                    }
                }

                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetClientHandles(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + phClient?.ToString() + ", out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Sets the datatype in which the data is to be returned.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="phServer"></param>
        /// <param name="pRequestedDatatypes"></param>
        /// <param name="ppErrors"></param>
        public void SetDatatypes(
            int dwCount,
            int[] phServer,
            Int16[] pRequestedDatatypes,
            out IntPtr ppErrors)
        {
            int[] errors = new int[dwCount];

            // A null type array is rejected together with the other argument errors, before any
            // item is touched.
            if (dwCount == 0 || phServer == null || pRequestedDatatypes == null)
            {                
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetDatatypes(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + pRequestedDatatypes?.ToString() + ", out) error: ResultIDs.E_INVALIDARG");

                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            try
            {
                for (int ii = 0; ii < dwCount; ii++)
                {
                    Item item = m_items[phServer[ii]];

                    if (item == null)
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                        continue;
                    }

                    // ReqType is overwritten before it is checked, so a type that is then rejected
                    // still replaces the previous request for that item.
                    item.ReqType = OPCConverter.GetType((VarEnum)pRequestedDatatypes[ii]);

                    // Either result from OPCConverter counts as an unsupported type here and gives
                    // E_BADTYPE for this slot only.
                    if (item.ReqType == typeof(Type) || item.ReqType == null)
                    {
                        errors[ii] = (int)ResultIDs.E_BADTYPE;
                        continue;
                    }
                }

                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.SetDatatypes(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + pRequestedDatatypes?.ToString() + ", out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// This method verifies that the server can add an item.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="pItemArray"></param>
        /// <param name="bBlobUpdate"></param>
        /// <param name="ppValidationResults"></param>
        /// <param name="ppErrors"></param>
        public void ValidateItems(int dwCount, OPCITEMDEF[] pItemArray, bool bBlobUpdate, out IntPtr ppValidationResults, out IntPtr ppErrors)
        {
            // Validation runs the same checks as AddItems on throwaway items. Nothing is added to
            // m_items and nothing is subscribed, so the group is unchanged afterwards.
            int[] errors = new int[dwCount];

            if (dwCount == 0 || pItemArray == null)
            {
               
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.ValidateItems(" + dwCount.ToString() + ", " + pItemArray?.ToString() + ", " + bBlobUpdate.ToString() + ", out, out) error: E_INVALIDARG.");

                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            try
            {
                Item[] items = new Item[dwCount];

                // Same allocation pattern as AddItems: both CoTaskMem blocks are released together
                // if either allocation fails.
                ppValidationResults = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(OPCITEMRESULT)) * dwCount);
                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                if (ppValidationResults == IntPtr.Zero || ppErrors == IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ppValidationResults);
                    Marshal.FreeCoTaskMem(ppErrors);
                    throw new OutOfMemoryException();
                }

                IntPtr ptr = ppValidationResults;

                for (int ii = 0; ii < items.Length; ii++)
                {
                    items[ii] = new Item();

                    // String.IsNullOrEmpty covers the same null and empty case that AddItems tests
                    // by hand.
                    if (String.IsNullOrEmpty(pItemArray[ii].szItemID))
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDARG;
                        continue;
                    }

                    items[ii].ItemName = pItemArray[ii].szItemID;
                    items[ii].ItemPath = pItemArray[ii].szAccessPath;
                    items[ii].ClientHandle = pItemArray[ii].hClient;
                    // The reported server handle belongs to this temporary item. The item is never
                    // stored, so the handle is not found by later calls.
                    items[ii].ServerHandle = items[ii].GetHashCode();
                    items[ii].Active = pItemArray[ii].bActive;
                    items[ii].ReqType = OPCConverter.GetType((VarEnum)pItemArray[ii].vtRequestedDataType);

                    // The same cache lookup as AddItems decides between success and
                    // E_UNKNOWNITEMID.
                    var node_prop = OPCServer.Cache.GetItem(pItemArray[ii].szItemID);
                    if (node_prop != null)
                    {
                        items[ii].PropertyRef = node_prop;
                        items[ii].OriginalType = TypeHelper.GetType(node_prop.DataType);
                    }
                    else
                    {

                        errors[ii] = (int)ResultIDs.E_UNKNOWNITEMID;
                        continue;
                    }
                }

                // populate the results.
                for (int ii = 0; ii < items.Length; ii++)
                {
                    OPCITEMRESULT result = new OPCITEMRESULT();

                    result.hServer = items[ii].ServerHandle;

                    // Accepted rows get a fixed canonical type code, rather than the mapped
                    // property type that AddItems reports, together with the same read-only rule
                    // for access rights.
                    if (errors[ii] == 0)
                    {

                        // return the canonical type.
                        result.vtCanonicalDataType = 8;

                        // этот тег только для чтения или нет
                        result.dwAccessRights = items[ii].PropertyRef.ReadOnly ? (int)OPCACCESSRIGHTS.OPC_READABLE : ((int)OPCACCESSRIGHTS.OPC_READABLE | (int)OPCACCESSRIGHTS.OPC_WRITEABLE);
                    }

                    Marshal.StructureToPtr((object)result, ptr, false);
                    ptr = IntPtr.Add(ptr, Marshal.SizeOf(typeof(OPCITEMRESULT)));
                }

                // The error codes follow the same per-slot layout as AddItems, so a client can
                // compare validation and add results index by index.
                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.ValidateItems(" + dwCount.ToString() + ", " + pItemArray?.ToString() + ", " + bBlobUpdate.ToString() + ", out, out) error: " + e.Message);

                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Creates an enumerator for the group items.
        /// </summary>
        /// <param name="riid"></param>
        /// <param name="ppUnk"></param>
        public void CreateEnumerator(ref Guid riid, out Object ppUnk)
        {

            // The call is logged before it fails, so attempts to enumerate items show up in the
            // debug output.
            OpcDebug.debug(this, "OPC Group: IOPCItemMgt.CreateEnumerator(ref " + riid.ToString() + ", out) started & error NotImplemented.");

            // Every call fails with a COMException carrying this HRESULT; the group offers no
            // enumerator over its items.
            throw new COMException("CreateEnumerator is not supported.", unchecked((int)0x80004001));
        }

        /// <summary>
        /// Removes the specified items from a group.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="phServer"></param>
        /// <param name="ppErrors"></param>
        public void RemoveItems(int dwCount, int[] phServer, out IntPtr ppErrors)
        {
            // errors starts at zero, and each slot is set explicitly below to S_OK or
            // E_INVALIDHANDLE.
            int[] errors = new int[dwCount];

            if (dwCount == 0 || phServer == null)
            {
     
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.RemoveItems(" + dwCount.ToString() + ", " + phServer?.ToString() + ", out) error: E_INVALIDARG");

                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            List<Guid> unsubscribe = new List<Guid>();

            try
            {
                for (int ii = 0; ii < dwCount; ii++)
                {
                    // A repeated handle is removed on its first occurrence only. Handles [h, h]
                    // give errors [S_OK, E_INVALIDHANDLE], because the second lookup no longer
                    // finds the item.
                    Item item = m_items[phServer[ii]];

                    if (item != null)
                    {
                        // The property ID is collected before the item leaves m_items, so the
                        // proxy can be told which subscriptions to drop.
                        unsubscribe.Add(item.PropertyRef.Id);
                        m_items.Remove(phServer[ii]);
                        errors[ii] = (int)ResultIDs.S_OK;
                    }
                    else
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                    }
                }

                // The size comes from errors.Length, which equals dwCount, so the block has one
                // int per requested handle.
                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * errors.Length);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                Marshal.Copy(errors, 0, ppErrors, errors.Length);

                // Unsubscribe runs once for all removed items, after the error block is filled.
                // Invalid handles contribute nothing to the list.
                OPCServer.Proxy.Unsubscribe(unsubscribe);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCItemMgt.RemoveItems(" + dwCount.ToString() + ", " + phServer?.ToString() + ", out) error: " + e.Message);

                throw OPCServer.CreateException(e);
            }
        }
        #endregion

        #region IOPCSyncIO Members

        /// <summary>
        /// Reads the synchronously.
        /// </summary>
        /// <param name="dwSource">The dw source.</param>
        /// <param name="dwCount">The dw count.</param>
        /// <param name="phServer">The ph server.</param>
        /// <param name="ppItemValues">The pp item values.</param>
        /// <param name="ppErrors">The pp errors.</param>
        /// <returns></returns>
        public ResultIDs Read(
            OPCDATASOURCE dwSource,
            int dwCount,
            int[] phServer,
            out IntPtr ppItemValues,
            out IntPtr ppErrors)
        {
            // Both out pointers start at zero, so the early returns leave nothing for the caller
            // to free. This interface reports failures as return codes instead of exceptions.
            ppErrors = IntPtr.Zero;
            ppItemValues = IntPtr.Zero;
            int[] errors = new int[dwCount];

            // dwSource is only logged. Values below come from the cached property whatever source
            // the client asked for.
            if (dwCount == 0 || phServer == null)
            {

                OpcDebug.debug(this, "OPC Group: IOPCSyncIO.Read(" + dwSource.ToString() + ", " + dwCount.ToString() + ", " + phServer?.ToString() + ", out, out) error E_INVALIDARG.");
                return ResultIDs.E_INVALIDARG;
            }

            try
            {
                Item[] items = new Item[dwCount];

                // The size of OPCITEMSTATE is the stride between consecutive entries in
                // ppItemValues.
                int ItemValueResult_size = Marshal.SizeOf(typeof(OPCITEMSTATE));

                ppItemValues = Marshal.AllocCoTaskMem(ItemValueResult_size * dwCount);
                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                if (ppItemValues == IntPtr.Zero || ppErrors == IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ppItemValues);
                    Marshal.FreeCoTaskMem(ppErrors);
                    return ResultIDs.E_OUTOFMEMORY;
                }

                // populate the results.
                for (int ii = 0; ii < items.Length; ii++)
                {
                    OPCITEMSTATE state = new OPCITEMSTATE();

                    // A default state is written first, so a slot for an invalid handle or a
                    // missing value still holds an initialized structure.
                    IntPtr ptr = IntPtr.Add(ppItemValues, ItemValueResult_size * ii);
                    Marshal.StructureToPtr((object)state, ptr, false);

                    Item item = m_items[(phServer[ii])];

                    if (item == null)
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                        continue;
                    }

                    // hClient is set on the local copy and reaches memory only when the state is
                    // written again below, which happens only when a value exists.
                    state.hClient = item.ClientHandle;

                    if (item.PropertyRef.Value == null)
                    {
                        // S_FALSE marks an item whose property has no value yet. Its slot keeps
                        // the default state written above, without the client handle.
                        errors[ii] = (int)ResultIDs.S_FALSE;
                    }
                    else
                    {
                        // The value is sent as a string from the value container, whatever type
                        // the client requested and whatever the item's actual type is.
                        state.vDataValue = item.PropertyRef.Value.ValueContainer.GetString();
                        state.wQuality = (ushort)item.PropertyRef.Value.Quality;
                        // The value's creation time is converted to a COM FILETIME for the
                        // timestamp field.
                        state.ftTimeStamp = OPCConverter.GetFILETIME(item.PropertyRef.Value.CreationTime);
                        state.wReserved = 0;
                        Marshal.StructureToPtr((object)state, ptr, false);
                    }
                }

                // The errors go out after all states are written. For example, handles [valid with
                // value, unknown, valid without value] give [S_OK, E_INVALIDHANDLE, S_FALSE].
                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                

                OpcDebug.debug(this, "OPC Group: IOPCSyncIO.Read(" + dwSource.ToString() + ", " + dwCount.ToString() + ", " + phServer?.ToString() + ", out, out) error: " + e.Message );
                // An exception anywhere in the loop turns into E_FAIL for the whole call rather
                // than into a per-item error.
                return ResultIDs.E_FAIL;
            }
            return ResultIDs.S_OK;
        }

        /// <summary>
        /// Writes the synchronously.
        /// </summary>
        /// <param name="dwCount">The dw count.</param>
        /// <param name="phServer">The ph server.</param>
        /// <param name="pItemValues">The p item values.</param>
        /// <param name="ppErrors">The pp errors.</param>
        /// <returns></returns>
        public ResultIDs Write(
            int dwCount,
            int[] phServer,
            Object[] pItemValues,
            out IntPtr ppErrors)
        {
            int[] errors = new int[dwCount];
            ResultIDs res;

            // Unlike AddItems, this method returns E_INVALIDARG with a zero error pointer for bad
            // arguments instead of throwing.
            if (dwCount == 0 || phServer == null || pItemValues == null)
            {
                OpcDebug.debug(this, "OPC Group: IOPCSyncIO.Write(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + pItemValues?.ToString() + ", out) error E_INVALIDARG.");
                pItemValues = null;
                ppErrors = IntPtr.Zero;
                res = ResultIDs.E_INVALIDARG;
            }
            else
            {
                // res stays S_OK unless an unknown handle lowers it to S_FALSE, or an exception
                // turns it into E_FAIL.
                res = ResultIDs.S_OK;

                try
                {
                    for (int ii = 0; ii < dwCount; ii++)
                    {
                        Item item = m_items[(phServer[ii])];

                        if (item != null)
                        {
                            // Read-only items get E_FAIL here and, like invalid handles, are left
                            // out of the write batch below by the null and Where filter.
                            if (!item.PropertyRef.ReadOnly)
                                errors[ii] = (int)ResultIDs.S_OK;
                            else
                                errors[ii] = (int)ResultIDs.E_FAIL;
                        }
                        else
                        {
                            // Only an unknown handle lowers the overall result to S_FALSE. A
                            // read-only item fails in its own slot and leaves res unchanged.
                            errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                            res = ResultIDs.S_FALSE;
                        }
                    }

                    // For example, handles [a, b, x], where b is read-only and x is unknown, give
                    // errors [S_OK, E_FAIL, E_INVALIDHANDLE] and result S_FALSE. Only a's value,
                    // parsed by ValueContainer.Parse and tagged Quality.GOOD, is passed to the
                    // proxy in a single call.
                    OpcDebug.debug(this, "Попытка записать значения " + String.Join(", ", pItemValues.Select(iv => ValueContainer.Create(iv, false).GetString())));

                    //записываем значения. (но их сначала нужно проверить)
                    OPCServer.Proxy.WriteValues(
                        Enumerable.Range(0, dwCount)
                        .Select(i => (m_items[phServer[i]]?.PropertyRef.ReadOnly ?? true)
                            ? null
                            : PropertyValue.Create(m_items[phServer[i]].PropertyRef.Id, ValueContainer.Parse(pItemValues[i]),
                                null, Quality.GOOD))
                        .Where(p => p != null));

                    // The error block is allocated after the proxy write, so a failure of the
                    // write returns E_FAIL with no error array.
                    ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * dwCount);

                    if (ppErrors == IntPtr.Zero)
                        throw new OutOfMemoryException();

                    Marshal.Copy(errors, 0, ppErrors, errors.Length);
                }
                catch (Exception e)
                {
                    OpcDebug.debug(this, "OPC Group: IOPCSyncIO.Write(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + pItemValues?.ToString() + ", out) error: " + e.Message);
                    pItemValues = null;
                    ppErrors = IntPtr.Zero;
                    // On any exception the caller receives E_FAIL and a zero error pointer,
                    // whatever the per-item state was.
                    res = ResultIDs.E_FAIL;
                }
            }
            return res;
        }
        #endregion

        #region IOPCAsyncIO2 Members

        /// <summary>
        /// Reads the values asynchronously.
        /// </summary>
        /// <param name="dwCount">The dw count.</param>
        /// <param name="phServer">The ph server.</param>
        /// <param name="dwTransactionID">The dw transaction ID.</param>
        /// <param name="pdwCancelID">The pdw cancel ID.</param>
        /// <param name="ppErrors">The pp errors.</param>
        /// <returns></returns>
        public ResultIDs Read(
            int dwCount,
            int[] phServer,
            int dwTransactionID,
            out int pdwCancelID,
            out IntPtr ppErrors)
        {
            // Both outputs start at zero, so the early returns below leave a zero cancel ID and
            // nothing to free.
            pdwCancelID = 0;
            ppErrors = IntPtr.Zero;

            if (dwCount == 0 || phServer == null)
            {     

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Read(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error E_INVALIDARG.");
                return ResultIDs.E_INVALIDARG;
            }

            // Asynchronous results can be delivered only through an advised IOPCDataCallback, so
            // without one the request is refused before any work is queued.
            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Read(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error CONNECT_E_NOCONNECTION.");
                return ResultIDs.CONNECT_E_NOCONNECTION;
            }

            try
            {
                Transaction transaction = null;

                // get items.
                Item[] items = new Item[dwCount];
                int[] errors = new int[dwCount];

                for (int ii = 0; ii < items.Length; ii++)
                {
                    // An unknown handle leaves null in items. OnRead turns each null into an
                    // E_INVALIDHANDLE result, so the completion keeps one entry per requested
                    // handle.
                    items[ii] = m_items[phServer[ii]];

                    if (items[ii] == null)
                    {
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                    }
                }

                // assign server transaction handle.
                pdwCancelID = AssignHandle();

                // dwCount is non-zero at this point, so a request is always queued once the
                // arguments are accepted.
                if (items.Length != 0)
                {
                    // add read request to server queue.
                    transaction = new Transaction(dwTransactionID, pdwCancelID);
                    // The transaction is registered under locker before the work item is queued,
                    // so OnRead can find its delegate and Cancel2 can remove it first.
                    lock (locker)
                    {
                        m_requests.Add(transaction, new ReadCompleteEventHandler(OnReadComplete));
                    }
                    // OnRead receives the transaction and the items as a two-element object array,
                    // in that order.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(OnRead), new object[] { transaction, items });
                }

                // The per-handle errors are returned synchronously. The values themselves come
                // later through OnReadComplete.
                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * errors.Length);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Read(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error: " + e.Message);
                return ResultIDs.E_FAIL;
            }

            return ResultIDs.S_OK;
        }

        /// <summary>
        /// Writes the values asynchronously.
        /// </summary>
        /// <param name="dwCount"></param>
        /// <param name="phServer"></param>
        /// <param name="pItemValues"></param>
        /// <param name="dwTransactionID"></param>
        /// <param name="pdwCancelID"></param>
        /// <param name="ppErrors"></param>
        public void Write(
            int dwCount,
            int[] phServer,
            Object[] pItemValues,
            int dwTransactionID,
            out int pdwCancelID,
            out IntPtr ppErrors)
        {
            // This overload reports bad arguments and a missing callback by throwing, unlike the
            // synchronous Write, which returns codes.
            if (dwCount == 0 || phServer == null || pItemValues == null)
            {       
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Write(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error E_INVALIDARG.");
                throw OPCServer.CreateException(ResultIDs.E_INVALIDARG);
            }

            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Write(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error CONNECT_E_NOCONNECTION.");
                throw OPCServer.CreateException(ResultIDs.CONNECT_E_NOCONNECTION);
            }

            try
            {
                // Each entry pairs an Item with the raw value the client sent. The value is parsed
                // only when OnWrite passes it to the proxy.
                ItemValue[] items = new ItemValue[dwCount];
                int[] errors = new int[dwCount];

                // gather the item values.
                for (int ii = 0; ii < items.Length; ii++)
                {

                    Item item = m_items[(phServer[ii])];

                    if (item != null)
                    {
                        items[ii] = new ItemValue(item);
                        items[ii].Value = pItemValues[ii];
                    }
                    else
                    {
                        // Invalid handles leave a null entry in items. OnWrite reports
                        // E_INVALIDHANDLE for that slot and writes the other items.
                        errors[ii] = (int)ResultIDs.E_INVALIDHANDLE;
                    }
                }

                // assign server transaction handle.
                pdwCancelID = AssignHandle();

                // add write request to server queue.
                Transaction transaction = new Transaction(dwTransactionID, pdwCancelID);
                // Registering the delegate and enqueueing the request share one lock, so OnWrite
                // never dequeues a request whose completion delegate is not yet in m_requests.
                lock (locker)
                {
                    m_requests.Add(transaction, new WriteCompleteEventHandler(OnWriteComplete));
                    m_writeQueue.Enqueue(new Object[] { transaction, items });
                }
                // Each call queues a worker, but a worker drains the whole queue, so a later
                // worker may find the queue empty and exit at once.
                ThreadPool.QueueUserWorkItem(new WaitCallback(OnWrite));

                ppErrors = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)) * errors.Length);

                if (ppErrors == IntPtr.Zero)
                    throw new OutOfMemoryException();

                // The handle errors are copied out now, while the writes and their completion
                // happen later on the worker.
                Marshal.Copy(errors, 0, ppErrors, errors.Length);
            }
            catch (Exception e)
            {

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Write(" + dwCount.ToString() + ", " + phServer?.ToString() + ", " + dwTransactionID.ToString() + ", out, out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Cancels an outstanding transaction.
        /// </summary>
        /// <param name="dwCancelID"></param>
        public void Cancel2(int dwCancelID)
        {
            // Cancelling is refused when no sink is advised, matching the other asynchronous
            // calls.
            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {
              
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Cancel2(" + dwCancelID.ToString() + ") error CONNECT_E_NOCONNECTION.");
                throw OPCServer.CreateException(ResultIDs.CONNECT_E_NOCONNECTION);
            }

            try
            {
                // Transactions are matched by Handle, the cancel ID from AssignHandle. If the
                // entry is removed before the worker looks it up, the worker finds no delegate and
                // sends nothing. A read or write removed later is dropped by InvokeCallback or
                // OnWriteComplete, which return when no transaction matches.
                lock (locker)
                {
                    IDictionaryEnumerator enumerator = m_requests.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        Transaction next = (Transaction)enumerator.Key;

                        if (next.Handle.Equals(dwCancelID))
                        {
                            m_requests.Remove(next);
                            return;
                        }
                    }
                }

                // Reaching this line means no transaction matched. The E_FAIL exception thrown
                // here is caught below, logged and rethrown through CreateException.
                throw OPCServer.CreateException(ResultIDs.E_FAIL);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Cancel2(" + dwCancelID.ToString() + ") error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Refreshes the active items. 
        /// </summary>
        /// <param name="dwSource">The dw source.</param>
        /// <param name="dwTransactionID">The dw transaction ID.</param>
        /// <param name="pdwCancelID">The pdw cancel ID.</param>
        public void Refresh2(
            int dwSource,
            int dwTransactionID,
            out int pdwCancelID)
        {
            // A refresh needs an advised sink because its results travel as a data change
            // callback.
            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Refresh2(" + dwSource.ToString() + ", " + dwTransactionID.ToString() + ", out) error CONNECT_E_NOCONNETION.");
                throw OPCServer.CreateException(ResultIDs.CONNECT_E_NOCONNECTION);
            }
            // An inactive group cannot be refreshed. The client has to activate it through
            // SetState first.
            if (!m_state.Active)
            {

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Refresh2(" + dwSource.ToString() + ", " + dwTransactionID.ToString() + ", out) error E_FAIL.");
                throw OPCServer.CreateException(ResultIDs.E_FAIL);
            }

            // The cancel ID is assigned before the empty check, so a refresh with no active items
            // still uses up a handle before it throws E_FAIL.
            pdwCancelID = AssignHandle();
            ArrayList items = new ArrayList();

            // Every active item is refreshed, whether or not its value changed. dwSource is only
            // logged.
            items.AddRange(m_items.ValuesToList(v => v.Active));

            if (items.Count == 0)
            {
              
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.Refresh2(" + dwSource.ToString() + ", " + dwTransactionID.ToString() + ", out) error E_FAIL.");
                throw OPCServer.CreateException(ResultIDs.E_FAIL);
            }

            Transaction transaction = new Transaction(dwTransactionID, pdwCancelID);

            lock (locker)
            {
                // The stored delegate is m_dataChanged, so OnRead sends the results as a data
                // change that carries this transaction's handle rather than as a read completion.
                m_requests.Add(transaction, m_dataChanged);
            }
            // The ArrayList is converted to an Item array because OnRead casts the second element
            // of the state array to Item[].
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnRead), new object[] { transaction, items.ToArray(typeof(Item)) });
            
        }

        /// <summary>
        /// Включение или отключение отправки изменений клиенту
        /// </summary>
        /// <param name="bEnable"></param>
        public void SetEnable(bool bEnable)
        {
            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {
               
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.SetEnable(" + bEnable.ToString() + ") error CONNECT_E_NOCONNECTION.");
                throw OPCServer.CreateException(ResultIDs.CONNECT_E_NOCONNECTION);
            }

            try
            {
                // All items are passed to SendRefresh, but it sends only when the new flag is true
                // and the group is active. Enabling therefore pushes every active item's current
                // value at once, while disabling sends nothing.
                m_callback_enabled = bEnable;
                SendRefresh(m_items.ValuesToList());
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.SetEnable(" + bEnable.ToString() + ") error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Отправка значений активных тегов клиенту через обработчик изменения данных
        /// </summary>
        /// <param name="m_items"></param>
        private void SendRefresh(IEnumerable<Item> m_items)
        {
            // Both conditions are checked before any item is read, so a disabled or inactive group
            // costs nothing on each polling pass.
            if (!m_state.Active || !m_callback_enabled)
            {
                return;
            }

            try
            {
                Object groupHandle = null;

                // The parameter shadows the field m_items. Only active items from the passed set
                // are sent, and an empty result ends the call without a callback.
                var active_items = m_items.Where(i => i.Active).ToArray();
                if (active_items.Length == 0)
                    return;

                    ItemValueResult[] values = new ItemValueResult[active_items.Length];

                    DataChangedEventHandler handler = null;

                    // m_dataChanged is read once into a local, so the null check and the call
                    // below use the same delegate even if OnUnadvise runs in between.
                    handler = m_dataChanged;
                    groupHandle = m_state.ClientHandle;

                if (handler != null)
                {
                    for (int ii = 0; ii < active_items.Length; ii++)
                    {
                        Item item = active_items[ii];
                        ItemValue value = new ItemValue(item);
                        PropertyValue pvalue;
                        // The value is read through the item's GetValueAndSetVer rather than
                        // directly from PropertyRef.
                        item.GetValueAndSetVer(out pvalue);

                        if (pvalue != null)
                        {
                            value.Quality = pvalue.Quality;
                            value.QualitySpecified = true;

                            // The value is converted to ActualType when the item has one;
                            // otherwise the container's object is sent as is.
                            if (item.ActualType == null)
                                value.Value = pvalue.ValueContainer.GetObject();
                            else
                                value.Value = OPCConverter.Convert(pvalue.ValueContainer.GetObject(), item.ActualType);
                            value.Timestamp = pvalue.CreationTime;
                        }
                        else
                        {
                            // An item without a value is still reported, with BAD quality, an
                            // empty string and the current UTC time, so the batch has one entry
                            // per active item.
                            value.Quality = Quality.BAD;
                            value.QualitySpecified = true;
                            value.Value = String.Empty;
                            value.Timestamp = DateTime.UtcNow;
                            value.TimestampSpecified = true;
                        }

                        values[ii] = new ItemValueResult(value);
                    }

                    // The request handle is null. OnDataChanged passes it on, and InvokeCallback
                    // sends data changes even when no transaction matches it.
                    handler(groupHandle, null, values);
                }                
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so a failed send does not end the
                // polling loop in GroupCycle or the SetEnable call.
                OpcDebug.debug(this, String.Format("Какая-то ошибка {0}", e));
                var message = e.Message;
            }
        }

        /// <summary>
        /// Gets an attribute of the item that may be changed by the client.
        /// </summary>
        /// <param name="pbEnable"></param>
        public void GetEnable(out bool pbEnable)
        {
            if (!IsConnected(typeof(IOPCDataCallback).GUID))
            {

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.GetEnable(out) error CONNECT_E_NOCONNETION.");
                throw OPCServer.CreateException(ResultIDs.CONNECT_E_NOCONNECTION);
            }

            try
            {
                // Only the flag is reported; calling this does not send anything to the client.
                pbEnable = m_callback_enabled;
            }
            catch (Exception e)
            {

                OpcDebug.debug(this, "OPC Group: IOPCAsyncIO2.GetEnable(out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }
        #endregion

        #region IOPCGroupStateMgt Methods + requisites
        /// <summary>
        /// Получение текущего состояния группы тегов
        /// </summary>
        /// <param name="pUpdateRate"></param>
        /// <param name="pActive"></param>
        /// <param name="ppName"></param>
        /// <param name="pTimeBias"></param>
        /// <param name="pPercentDeadband"></param>
        /// <param name="pLCID"></param>
        /// <param name="phClientGroup"></param>
        /// <param name="phServerGroup"></param>
        public void GetState(
            out int pUpdateRate,
            out int pActive,
            out string ppName,
            out int pTimeBias,
            out float pPercentDeadband,
            out int pLCID,
            out int phClientGroup,
            out int phServerGroup)
        {
            try
            {
                // GetState throws E_FAIL when there is no state. The exception is caught below and
                // rethrown through CreateException like any other failure.
                if (m_state == null)
                {
                    throw OPCServer.CreateException(ResultIDs.E_FAIL);
                }

                pUpdateRate = m_state.UpdateRate;
                // The active flag is returned as 1 or 0 to fit the integer out parameter.
                pActive = m_state.Active ? 1 : 0;
                ppName = m_name;
                pTimeBias = m_timebias;
                pPercentDeadband = m_state.Deadband;
                pLCID = m_lcid;
                // Reading the client handle also copies it into m_clientHandle, the value the
                // callbacks send to the client.
                phClientGroup = m_clientHandle = m_state.ClientHandle;
                phServerGroup = m_serverHandle;
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, "OPC Group: IOPCGroupStateMgt.GetState(out, out, out, out, out, out, out, out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// создаем аналогичную группу на сервере
        /// </summary>
        /// <param name="szName"></param>
        /// <param name="riid"></param>
        /// <param name="ppUnk"></param>
        public void CloneGroup(
            string szName,
            ref Guid riid,
            out Object ppUnk)
        {
            // Cloning needs the state, because the new group is built from a copy of it.
            if (m_state == null)
            {

                OpcDebug.debug(this, "Ошибочка CloneGroup");
                throw OPCServer.CreateException(ResultIDs.E_FAIL);
            }

            Group group = null;

            try
            {
                // The clone starts inactive and gets its own server handle from m_server.AddGroup.
                // Locale and time bias are copied from this group.
                GroupState state = (GroupState)m_state.Clone();
                state.Active = false;
                group = m_server.AddGroup(szName, m_lcid, m_timebias, state);

                // Every item is cloned, active or not. Each clone keeps its client handle as well
                // as its server handle.
                foreach (Item item in m_items.ValuesToList())
                {
                    Item clone = (Item)item.Clone();
                    // Cloned items keep their server handles and are added directly; the clone
                    // subscribes their properties below, as AddItems does.
                    group.m_items.Add(clone.ServerHandle, clone);
                }
                OPCServer.Proxy.Subscribe(group.PropertyIds());

                // The new group itself is returned as the interface pointer; riid is only used in
                // the log message.
                ppUnk = group;
            }
            catch (Exception e)
            {
                // If AddGroup succeeded but a later step failed, the partly built group is removed
                // from the server. A failure of that removal is only logged, so the client sees
                // the original error.
                if (group != null)
                {
                    try
                    {
                        m_server.RemoveGroup(group.ServerHandle, false);
                    }
                    catch (Exception ex)
                    {

                        OpcDebug.debug(this, String.Format("Ошибочка {0}", ex));
                    }
                }

                OpcDebug.debug(this, "OPC Group: IOPCGroupStateMgt.CloneGroup(" + szName + ", ref " + riid.ToString() + ", out) error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }

        /// <summary>
        /// Переименование группы тегов
        /// </summary>
        /// <param name="szName"></param>
        public void SetName(string szName)
        {
            // The server is asked to rename first, using the current name. m_name changes only
            // when it returns S_OK, so a refused rename leaves m_name as it was.
            ResultIDs error = m_server.SetGroupName(m_name, szName);

            if (error != ResultIDs.S_OK)
            {

                OpcDebug.debug(this, "OPC Group: IOPCGroupStateMgt.SetName(" + szName + ") error: " + error.ToString());
                throw OPCServer.CreateException(error);
            }

            m_name = szName;
        }

        /// <summary>
        /// Установка текущего состояния группы тегов
        /// </summary>
        /// <param name="pRequestedUpdateRate"></param>
        /// <param name="pRevisedUpdateRate"></param>
        /// <param name="pActive"></param>
        /// <param name="pTimeBias"></param>
        /// <param name="pPercentDeadband"></param>
        /// <param name="pLCID"></param>
        /// <param name="phClientGroup"></param>
        public void SetState(
            IntPtr pRequestedUpdateRate,
            out int pRevisedUpdateRate,
            IntPtr pActive,
            IntPtr pTimeBias,
            IntPtr pPercentDeadband,
            IntPtr pLCID,
            IntPtr phClientGroup)
        {
            try
            {
                // The null state check happens inside the try, so its E_FAIL is logged and passed
                // through CreateException like any other failure.
                if (m_state == null)
                {

                    OpcDebug.debug(this, "Ошибочка SetState");
                    throw OPCServer.CreateException(ResultIDs.E_FAIL);
                }

                // Each pointer is optional, and a zero pointer leaves that setting unchanged.
                if (pRequestedUpdateRate != IntPtr.Zero)
                {
                    // New rates are clamped to at least MinUpdateRate: a request of 50 stores 100,
                    // while 1000 stores 1000. GroupCycle uses the new value after its current
                    // sleep.
                    m_state.UpdateRate = Math.Max(MinUpdateRate, Marshal.ReadInt32(pRequestedUpdateRate));
                }

                if (pActive != IntPtr.Zero)
                {
                    // Any non-zero value activates the group. Deactivating it makes SendRefresh
                    // return early and makes Refresh2 throw E_FAIL.
                    m_state.Active = Marshal.ReadInt32(pActive) != 0;
                }

                if (pTimeBias != IntPtr.Zero)
                {
                    m_timebias = Marshal.ReadInt32(pTimeBias);
                }

                if (pPercentDeadband != IntPtr.Zero)
                {
                    float[] deadband = new float[1];
                    // The deadband arrives as a 32-bit float, so it is copied as one float rather
                    // than read as an int.
                    Marshal.Copy(pPercentDeadband, deadband, 0, 1);
                    m_state.Deadband = deadband[0];
                }

                if (pLCID != IntPtr.Zero)
                {
                    m_lcid = Marshal.ReadInt32(pLCID);
                }

                if (phClientGroup != IntPtr.Zero)
                {
                    // Both copies of the client handle are updated together, so callbacks and
                    // GetState report the same value.
                    m_state.ClientHandle = m_clientHandle = Marshal.ReadInt32(phClientGroup);
                }

                // The revised rate is the stored rate after clamping. It is also reported when no
                // new rate was requested.
                pRevisedUpdateRate = m_state.UpdateRate;
            }
            catch (Exception e)
            {              

                OpcDebug.debug(this, "OPC Group: IOPCGroupStateMgt.SetState(" + pRequestedUpdateRate.ToString() + ", out, " + pActive.ToString() + ", " + pTimeBias.ToString() + ", " + pPercentDeadband.ToString() + ", " + pLCID.ToString() + ", " + phClientGroup.ToString() + ") error: " + e.Message);
                throw OPCServer.CreateException(e);
            }
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Cancel IDs count up from this start value: the first AssignHandle call returns 1001, and
        /// each later call returns one more.
        /// </summary>
        private int m_nextHandle = 1000;
        private int AssignHandle()
        {
            // The pre-increment returns the new value, so 1000 itself is never handed out.
            return ++m_nextHandle;
        }

        private void OnRead(Object stateInfo)
        {
            try
            {
                Transaction transaction = null;
                Item[] items = null;

                // stateInfo is the object array queued by the asynchronous Read or by Refresh2:
                // the transaction first, then the Item array.
                if (typeof(object[]).IsInstanceOfType(stateInfo))
                {
                    transaction = (Transaction)(((object[])stateInfo)[0]);
                    items = (Item[])(((object[])stateInfo)[1]);
                }

                Object groupHandle = null;
                // results has one slot per queued item, nulls for invalid handles included.
                ItemValueResult[] results = new ItemValueResult[items.Length];
                Delegate callback = null;

                // set callback handle.
                groupHandle = m_state.ClientHandle;
                // The delegate is looked up now, so a transaction removed by Cancel2 before this
                // point gives null, and nothing is gathered or sent. A ReadCompleteEventHandler
                // delegate leads to OnReadComplete, and the m_dataChanged delegate stored by
                // Refresh2 leads to OnDataChanged with the transaction handle.
                callback = (Delegate)m_requests[transaction];

                //gather the values.
                if (callback != null)
                {
                    for (int ii = 0; ii < results.Length; ii++)
                    {
                        Item item = items[ii];

                        ItemValueResult result = new ItemValueResult(item);

                        // A null item stands for a handle that was unknown when the read was
                        // queued. It gets E_INVALIDHANDLE and keeps its position in the results.
                        if (item == null)
                        {
                            result.ResultID = ResultIDs.E_INVALIDHANDLE;
                            results[ii] = result;
                            continue;
                        }

                        // Values come from the cached property and are converted to ActualType
                        // when the item has one. A missing value or a failed conversion gives
                        // E_FAIL for that item only.
                        var pvalue = item.PropertyRef.Value;

                        if (pvalue != null)
                        {
                            try
                            {
                                if (item.ActualType != null)
                                    result.Value = OPCConverter.Convert(pvalue.ValueContainer.GetObject(), item.ActualType);
                                else
                                    result.Value = pvalue.ValueContainer.GetObject();
                                result.Timestamp = pvalue.CreationTime;
                                result.Quality = pvalue.Quality;
                            }
                            catch
                            {
                                result.ResultID = ResultIDs.E_FAIL;
                            }
                        }
                        else
                        {
                            result.ResultID = ResultIDs.E_FAIL;
                        }
                        // Every slot is filled before the callback, so the client receives exactly
                        // one result per requested handle.
                        results[ii] = result;
                    }
                }

                // invoke the callback.
                if (typeof(ReadCompleteEventHandler).IsInstanceOfType(callback))
                {
                    ((ReadCompleteEventHandler)callback)(transaction.Handle, results);
                }
                else if (typeof(DataChangedEventHandler).IsInstanceOfType(callback))
                {
                    ((DataChangedEventHandler)callback)(groupHandle, transaction.Handle, results);
                }
            }
            catch (Exception e)
            {
                // The worker runs on the thread pool, so exceptions are logged and swallowed
                // instead of escaping the work item.
                OpcDebug.debug(this, String.Format("Ошибка {0}", e));
                var message = e.Message;
            }
        }

        // Поток который пишет текущие значения в OPC с портала
        private void OnWrite(Object stateInfo)
        {
            try
            {
                // The loop drains m_writeQueue until it is empty. Each request is dequeued under
                // locker and then processed outside the lock, so new writes can be queued
                // meanwhile.
                while (true)
                {
                    Object groupHandle = null;
                    IdentifiedResult[] results = null;
                    WriteCompleteEventHandler callback = null;

                    object[] parameters;

                    lock (locker)
                    {
                        // An empty queue ends this worker; it can happen when an earlier worker
                        // has already taken every request.
                        if (m_writeQueue.Count == 0)
                        {
                            break;
                        }

                        parameters = (object[])m_writeQueue.Dequeue();
                    }

                    if (parameters != null)
                    {
                        Transaction transaction = (Transaction)parameters[0];
                        ItemValue[] items = (ItemValue[])parameters[1];

                        // The transaction handle becomes the first argument of the completion
                        // delegate, which OnWriteComplete uses to find and remove the transaction.
                        groupHandle = transaction.Handle;
                        // A transaction removed by Cancel2 before this point gives a null
                        // delegate, so nothing is written and no completion is sent.
                        callback = (WriteCompleteEventHandler)m_requests[transaction];

                        results = new IdentifiedResult[items.Length];

                        //Primitive check for data.
                        if (callback != null)
                        {
                            for (int ii = 0; ii < results.Length; ii++)
                            {
                                // Each entry is checked against m_items again, so an item removed
                                // since the write was queued is reported as an invalid handle and
                                // not written.
                                Item curtag = items[ii] == null ? null : m_items[items[ii].ServerHandle];

                                if (curtag == null)
                                {
                                    results[ii] = new IdentifiedResult();
                                    results[ii].ResultID = ResultIDs.E_INVALIDHANDLE;

                                    continue;
                                }
                                try
                                {
                                    // A valid item's result is built from the current Item taken
                                    // from m_items.
                                    results[ii] = new IdentifiedResult(curtag);
                                }
                                catch
                                {
                                    results[ii].ResultID = ResultIDs.S_FALSE;
                                }
                            }
                            // The proxy then receives, in one call, only the entries whose result
                            // ID is S_OK, paired with results by index. Each value is parsed from
                            // what the client sent and tagged Quality.GOOD.
                            OpcDebug.debug(this, "Попытка записать значение $" + String.Join(", ", items.Where(i => i != null).Select(i => ValueContainer.Create(i.Value).GetString())));
                            //записываем значения. (но их сначала нужно проверить)
                            OPCServer.Proxy.WriteValues(items.Where((i, ii) => results[ii].ResultID == ResultIDs.S_OK).Select(i => PropertyValue.Create(m_items[i.ServerHandle].PropertyRef.Id, ValueContainer.Parse(i.Value), null, Quality.GOOD)));
                        }

                        if (callback != null)
                        {
                            // The completion runs after the proxy call returns, with the per-item
                            // results built above.
                            callback(groupHandle, results);
                        }
                    }
                }


            }
            catch (Exception e)
            {
                OpcDebug.debug(this, string.Format("Ошибка OnWrite {0}", e));
                var message = e.Message;
            }
        }



        // Поток который отправляет данные от сервера к клиенту
        private void OnDataChanged(
            Object subscriptionHandle,
            Object requestHandle,
            ItemValueResult[] results)
        {
            try
            {
                // Results go to the client in chunks of at most 500. For example, 1250 results
                // become InvokeCallback calls with 500, 500 and 250 entries.
                const int MaxItems = 500;
                int from = 0;

                while (from < results.Length)
                {
                    int count = MaxItems;

                    // The last chunk is cut to what remains: with 1250 results and from at 1000,
                    // count becomes 250.
                    if (from + count > results.Length)
                        count = results.Length - from;

                    InvokeCallback(requestHandle, results.Skip(from).Take(count).ToArray(), true);
                    // The pause follows every chunk, the last one included, so each data change
                    // delivery takes at least MinUpdateRate. When called from SendRefresh, this
                    // also delays the polling thread.
                    Thread.Sleep(MinUpdateRate);

                    from += count;
                }
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, String.Format("Какая-то ошибка {0}", e));
            }
        }

        private void OnReadComplete(
            Object requestHandle,
            ItemValueResult[] results)
        {
            try
            {
                // dataChanged is false, so InvokeCallback drops the results when the transaction
                // is gone, for example after Cancel2, and otherwise sends OnReadComplete.
                InvokeCallback(requestHandle, results, false);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, String.Format("Какая-то ошибка {0}", e));
            }
        }

        private void OnWriteComplete(
            Object clientHandle,
            IdentifiedResult[] results)
        {
            try
            {
                Object callback = null;
                int transactionID = int.MaxValue;
                int clientTransactionID = int.MaxValue;
                int masterError = 0;
                int[] clientHandles = null;
                int[] masterErrors = null;

                // The search and removal run under locker, so a write completes at most once, and
                // a cancelled transaction is not found, which means nothing is sent.
                lock (locker)
                {
                    bool found = false;

                    // find the callback function for the supplied request handle.
                    IDictionaryEnumerator enumerator = m_requests.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        Transaction next = (Transaction)enumerator.Key;

                        if (next.Handle.Equals(clientHandle))
                        {
                            transactionID = next.TransactionID;
                            m_requests.Remove(next);
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        return;
                    }

                    // invoke the callback function.
                    callback = GetCallback(typeof(IOPCDataCallback).GUID);

                    // Without an advised IOPCDataCallback the write results are dropped; the
                    // transaction has already been removed.
                    if (callback == null)
                    {
                        return;
                    }

                    // The second argument sent to the client is the group's client handle from
                    // m_clientHandle.
                    clientTransactionID = m_clientHandle;

                    // collect results.
                    if (results != null)
                    {
                        clientHandles = new int[results.Length];
                        masterErrors = new int[results.Length];

                        for (int ii = 0; ii < results.Length; ii++)
                        {
                            clientHandles[ii] = results[ii].ClientHandle;
                            masterErrors[ii] = (int)results[ii].ResultID;

                            // masterError becomes 1 if any item failed; results [S_OK,
                            // E_INVALIDHANDLE] give 1, while [S_OK, S_OK] leave it at 0.
                            if (results[ii].ResultID != ResultIDs.S_OK)
                            {
                                masterError = 1;
                            }
                        }
                    }
                }

                ((IOPCDataCallback)callback).OnWriteComplete(transactionID, clientTransactionID, masterError, clientHandles.Length, clientHandles, masterErrors);
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, String.Format("Какая-то ошибка {0}", e));
                var message = e.Message;
            }
        }

        /// <summary>
        /// Data changes and read completions share this sender. Under locker it finds and removes
        /// the matching transaction, fetches the advised IOPCDataCallback and builds the parallel
        /// arrays. Outside locker it calls the client.
        /// </summary>
        private void InvokeCallback(
            Object requestHandle,
            ItemValueResult[] results,
            bool dataChanged)
        {
            try
            {
                Object callback = null;
                int transactionID = 0;
                int clientTransactionID = 0;
                int masterQuality = 0;
                int masterError = 0;
                int[] clientHandles = null;
                object[] values = null;
                Int16[] qualities = null;
                System.Runtime.InteropServices.ComTypes.FILETIME[] timestamps = null;
                int[] errors = null;

                lock (locker)
                {
                    bool found = false;

                    // find the callback function for the supplied request handle.
                    IDictionaryEnumerator enumerator = m_requests.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        Transaction next = (Transaction)enumerator.Key;

                        if (next.Handle.Equals(requestHandle))
                        {
                            transactionID = next.TransactionID;
                            m_requests.Remove(next);
                            found = true;
                            break;
                        }
                    }

                    // A read completion needs its transaction, but a data change is sent even when
                    // none matches, as with the null request handle from SendRefresh;
                    // transactionID then stays 0.
                    if (!dataChanged && !found)
                    {
                        return;
                    }

                    // invoke the callback function.
                    callback = GetCallback(typeof(IOPCDataCallback).GUID);

                    if (callback == null)
                    {
                        return;
                    }

                    // The group's client handle is what the client receives as the second callback
                    // argument.
                    clientTransactionID = m_clientHandle;

                    // collect results.
                    if (results != null)
                    {
                        clientHandles = new int[results.Length];
                        values = new object[results.Length];
                        qualities = new Int16[results.Length];
                        timestamps = new System.Runtime.InteropServices.ComTypes.FILETIME[results.Length];
                        errors = new int[results.Length];

                        for (int ii = 0; ii < results.Length; ii++)
                        {
                            // The arrays are parallel: index ii of handles, values, qualities,
                            // timestamps and errors all describe results[ii].
                            clientHandles[ii] = results[ii].ClientHandle;
                            // A result whose server handle is not in m_items (an invalid handle)
                            // is sent with its value unconverted.
                            var item_type = m_items[results[ii].ServerHandle]?.ActualType;
                            try
                            {
                                // Values are converted again to the item's ActualType. A result
                                // whose server handle is no longer in m_items is sent unconverted.
                                values[ii] = item_type == null ? results[ii].Value : OPCConverter.Convert(results[ii].Value, item_type);
                            }
                            catch (NotSupportedException)
                            {
                                //В случае отсутствия копнверсии данному тегу приравниваем равным NULL
                                values[ii] = null;
                            }
                            qualities[ii] = (Int16)results[ii].Quality;
                            timestamps[ii] = OPCConverter.GetFILETIME(results[ii].Timestamp);
                            errors[ii] = (int)results[ii].ResultID;

                            // masterQuality becomes 1 when any value is not GOOD quality;
                            // qualities [GOOD, BAD] give 1.
                            if (results[ii].Quality != Quality.GOOD)
                            {
                                masterQuality = 1;
                            }

                            if (results[ii].ResultID != ResultIDs.S_OK)
                            {
                                masterError = 1;
                            }
                        }
                    }
                }

                //отправка через clientUpdate ClientSoket
                m_server.ClientUpdated();

                // m_server.ClientUpdated runs just before this, outside both locks. invokelocker
                // then keeps data changes from the polling thread and completions from thread pool
                // workers from entering the client at the same time, while locker stays free for
                // new requests during a slow callback.
                lock (invokelocker)
                {
                    // invoke the callback function.
                    if (dataChanged)
                    {
                        ((IOPCDataCallback)callback).OnDataChange(
                            transactionID,
                            clientTransactionID,
                            masterQuality,
                            masterError,
                            clientHandles.Length,
                            clientHandles,
                            values,
                            qualities,
                            timestamps,
                            errors);
                    }
                    else
                    {
                        ((IOPCDataCallback)callback).OnReadComplete(
                            transactionID,
                            clientTransactionID,
                            masterQuality,
                            masterError,
                            clientHandles.Length,
                            clientHandles,
                            values,
                            qualities,
                            timestamps,
                            errors);
                    }
                }
            }
            catch (Exception e)
            {
                OpcDebug.debug(this, String.Format("Какая-то ошибка {0}", e));
                var message = e.Message;
            }
        }

        #endregion
        #region Internal Members

        internal void SetRemoved()
        {
            // Only the flag is set. GroupCycle sees it after its current sleep and one more
            // SendChanged, and the thread then ends.
            m_state.removed = true;
        }

        /// <summary>
        /// The property IDs of the group's items, which the group subscribed through the proxy.
        /// </summary>
        internal List<Guid> PropertyIds()
        {
            // Every item is included, so the list can hold the same ID more than once when several
            // items share a property.
            return m_items.ValuesToList().Select(i => i.PropertyRef.Id).ToList();
        }
        #endregion

        #region Private Members

        #region Local Variables
        /// <summary>
        /// The state holds the update rate, active flag, deadband, client handle and removed flag.
        /// GroupCycle reads it on its own thread while SetState and SetRemoved change it.
        /// </summary>
        private GroupState m_state = null;

        /// <summary>
        /// Очередь записи данных
        /// </summary>
        Queue m_writeQueue = new Queue();

        #endregion


        /// <summary>
        /// Get Server
        /// </summary>
        private OPCServer m_server = null;
        /// <summary>
        /// The server handle is assigned by the server in the constructor and reported by GetState;
        /// SetState does not change it.
        /// </summary>
        private int m_serverHandle = 0;
        /// <summary>
        /// Kept equal to m_state.ClientHandle by the constructor, GetState and SetState, and sent
        /// to the client by the callbacks.
        /// </summary>
        private int m_clientHandle = 0;
        /// <summary>
        /// Changed only by SetName, after the server has accepted the new name.
        /// </summary>
        private String m_name = null;
        /// <summary>
        /// Stored and reported through GetState and SetState; it does not affect the timestamps
        /// sent to the client.
        /// </summary>
        private int m_timebias = 0;
        /// <summary>
        /// Starts at the system default locale and is replaced by the constructor's lcid or by
        /// SetState.
        /// </summary>
        private int m_lcid = LOCALE_SYSTEM_DEFAULT;
        /// <summary>
        /// Items are keyed through the selector t =&gt; t.ServerHandle, which is the hash code
        /// assigned in AddItems or the handle copied in CloneGroup.
        /// </summary>
        private SafeHashDict<Item> m_items = new SafeHashDict<Item>(t => t.ServerHandle);
        
        // keep a index of active transactions.
        private Hashtable m_requests = new Hashtable();
        /// <summary>
        /// Set by OnAdvise and cleared by OnUnadvise. SendRefresh reads it for every data change
        /// and Refresh2 stores it with its transaction.
        /// </summary>
        private DataChangedEventHandler m_dataChanged = null;
        /// <summary>
        /// Callbacks start enabled. AddItems turns them off only for its own duration, and
        /// SetEnable changes the setting for the client.
        /// </summary>
        private bool m_callback_enabled = true;

        // locking objects.
        private Object locker = new Object();
        /// <summary>
        /// locker guards m_requests, the transaction table mapping each Transaction to its
        /// completion delegate, and m_writeQueue. invokelocker only serialises the calls into the
        /// client's callback.
        /// </summary>
        private Object invokelocker = new Object();
       
        #endregion
    }
}
