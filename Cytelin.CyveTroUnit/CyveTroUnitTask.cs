/*
 * Wraps one client-only DDEML instance: the constructor starts it with DdeInitialize and a
 * callback, and Dispose shuts it down with DdeUninitialize. Clients are stored under their
 * conversation handle as weak references, so the map does not keep them alive. The callback uses
 * the conversation handle to find the client for advise data, disconnect and async completion. It
 * turns register and unregister notices into events that carry the service name. Helper methods
 * use the instance id to convert between byte arrays, string handles and data handles.
 */
using System;
using System.Collections;
using System.Text;

namespace Cytelin.CyveTroUnit
{
	internal sealed class CyveTroUnitTask : IDisposable
	{
		uint						_InstanceId = 0;
		WeakReferenceCollection		_ClientMap = new WeakReferenceCollection();
		/// <summary>
		/// Kept in a field so the garbage collector cannot collect the delegate while native DDEML
		/// code can still call it.
		/// </summary>
		CyveTroUnit.DdeDelegate		callback = null;
		bool						_Disposed = false;

		public CyveTroUnitTask()
		{
			callback = new CyveTroUnit.DdeDelegate(OnDdeCallback);

			uint Result = CyveTroUnit.DdeInitialize(ref _InstanceId, callback, DDEDefine.APPCMD_CLIENTONLY, 0);
			// A zero instance id also counts as failure, even when the result code reports no
			// error.
			if(Result != DDEDefine.DMLERR_NO_ERROR || _InstanceId == 0)
			{
				String Message = CyveTroUnitResource.GetString("Exception.InitializeFailed");
				throw new CyveTroUnitException(Message);
			}
		}

		~CyveTroUnitTask()
		{
			Dispose(false);
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		void Dispose(bool disposing)
		{
			if (!_Disposed)
			{
				// Clients are disposed only on an explicit Dispose. During finalization they may
				// already be collected, so only the native instance is released.
				if (disposing)
				{
					foreach(IDisposable Disposable in _ClientMap)
					{
						Disposable.Dispose();
					}
				}

				CyveTroUnit.DdeUninitialize(_InstanceId);
				_InstanceId = 0;
			}
			// Set outside the check, so every later call, including from the finalizer, does
			// nothing.
			_Disposed = true;
		}


		internal void RegisterClient(CyveTroUnitClient client)
		{
			// The key is the conversation handle, the same value OnDdeCallback receives as hConv
			// to find this client.
			_ClientMap[client.Exchange.Handle] = client;
		}


		internal void UnregisterClient(CyveTroUnitClient client)
		{
			// Storing null removes the entry instead of saving a reference to null.
			_ClientMap[client.Exchange.Handle] = null;
		}


		internal uint InstanceId
		{
			get { return _InstanceId; }
		}


		internal IntPtr CreateDataHandle(byte[] data, uint format, IntPtr itemHandle)
		{
			// Returns IntPtr.Zero when either the data or the item handle is missing, without
			// calling DDEML.
			if (data != null && itemHandle != IntPtr.Zero)
			{
				return CyveTroUnit.DdeCreateDataHandle(_InstanceId, data, (uint)data.Length, 0, itemHandle, format, 0);
			}
			return IntPtr.Zero;
		}

		internal String GetStringFromHandle(IntPtr stringHandle)
		{
			if (stringHandle != IntPtr.Zero)
			{
				// The buffer holds at most 256 characters, so a longer string comes back cut to
				// fit.
				StringBuilder sb = new StringBuilder(256);
				CyveTroUnit.DdeQueryString(_InstanceId, stringHandle, sb, (uint)sb.Capacity, DDEDefine.CP_WINANSI);
				return sb.ToString();
			}
			return null;
		}

		internal byte[] GetDataFromHandle(IntPtr dataHandle)
		{
			if (dataHandle != IntPtr.Zero)
			{
				// The first call passes a null buffer and gets back only the data size. The second
				// call copies that many bytes into the array.
				uint size = CyveTroUnit.DdeGetData(dataHandle, null, 0, 0);
				byte[] buffer = new byte[size];
				size = CyveTroUnit.DdeGetData(dataHandle, buffer, (uint)buffer.Length, 0);
				return buffer;
			}
			return null;
		}


		/// <summary>
		/// Dispatches DDEML callbacks to the registered clients and raises the registration events.
		/// </summary>
		/// <param name="uType">The transaction type</param>
		/// <param name="uFmt">The clipboard data format.</param>
		/// <param name="hConv">The conversation handle</param>
		/// <param name="hsz1">The string handle</param>
		/// <param name="hsz2">The string handle</param>
		/// <param name="hData">The data handle</param>
		/// <param name="dwData1">The transaction-specific data</param>
		/// <param name="dwData2">The transaction-specific data</param>
		private IntPtr OnDdeCallback(uint uType, uint uFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, uint dwData1, uint dwData2)
		{
			IntPtr Result = IntPtr.Zero;

			switch (uType)
			{
				case (uint)DDETransactionType.XTYP_ADVDATA:
					CyveTroUnitClient Client = _ClientMap[hConv] as CyveTroUnitClient;
					if (Client != null)
					{
						Result = Client.ProcessCallback(uType, uFmt, hConv, hsz1, hsz2, hData, dwData1, dwData2);
					}
					break;

				case (uint)DDETransactionType.XTYP_DISCONNECT:
					Client = _ClientMap[hConv] as CyveTroUnitClient;
					if (Client != null)
					{
						// The entry is removed before the client runs, so later callbacks on this
						// handle find no client.
						_ClientMap[hConv] = null;
						Result = Client.ProcessCallback(uType, uFmt, hConv, hsz1, hsz2, hData, dwData1, dwData2);
					}
					break;

				case (uint)DDETransactionType.XTYP_XACT_COMPLETE:
					Client = _ClientMap[hConv] as CyveTroUnitClient;
					if (Client != null)
					{
						Result = Client.ProcessCallback(uType, uFmt, hConv, hsz1, hsz2, hData, dwData1, dwData2);
					}
					break;

				case (uint)DDETransactionType.XTYP_REGISTER:
					if (Register != null)
					{
						String service = GetStringFromHandle(hsz1);

						RegistrationEventArgs args = new RegistrationEventArgs();
						args.Service = service;

						Register(this, args);
					}
					// Zero is returned whether or not a handler is attached.
					Result = IntPtr.Zero;
					break;

				case (uint)DDETransactionType.XTYP_UNREGISTER:
					if (Unregister != null)
					{
						String service = GetStringFromHandle(hsz1);

						RegistrationEventArgs args = new RegistrationEventArgs();
						args.Service = service;

						Unregister(this, args);
					}
					Result = IntPtr.Zero;
					break;
			}

			// Any transaction type not handled above returns zero.
			return Result;	// disallow everything else
		}


		/// <summary>
		/// classic usage of weak references.
		/// </summary>
		private sealed class WeakReferenceCollection : IEnumerable
		{
			private IDictionary dictionary = new Hashtable();

			public WeakReferenceCollection()
			{
			}

			public void Purge()
			{
				// Dead keys are collected first because removing entries while enumerating the
				// Hashtable would invalidate the enumerator.
				ArrayList removalList = new ArrayList();
				foreach (DictionaryEntry de in dictionary)
				{
					WeakReference wr = (WeakReference)de.Value;
					if (!wr.IsAlive)
					{
						removalList.Add(de.Key);
					}
				}
				foreach (object key in removalList)
				{
					dictionary.Remove(key);
				}
			}

			/// <summary>
			/// 获取给定key中的实例
			/// 设置时：如果实例不为null则保存其弱引用，为null则删除该key
			/// </summary>
			public object this[object key]
			{
				get
				{
					if (dictionary.Contains(key))
					{
						WeakReference wr = (WeakReference)dictionary[key];
						// A collected client returns null here, the same as a missing key.
						return wr.Target;
					}
					else
					{
						return null;
					}
				}
				set
				{
					// Each store first purges dead entries, so entries for collected clients do
					// not pile up.
					this.Purge();
					if (value != null)
					{
						dictionary[key] = new WeakReference(value);
					}
					else
					{
						if(dictionary.Contains(key))
						{
							dictionary.Remove(key);
						}
					}
				}
			}

			/// <summary>
			/// 返回存活目标的迭代器
			/// 把dictionary中存活目标放进ArrayList中并返回
			/// </summary>
			public IEnumerator GetEnumerator()
			{
				// Returns a snapshot of the live targets, so the caller can set or remove entries
				// while it iterates, as Dispose may.
				ArrayList arrayList = new ArrayList();
				foreach (DictionaryEntry de in dictionary)
				{
					object target = ((WeakReference)de.Value).Target;
					if (target != null)
					{
						arrayList.Add(target);
					}
				}
				return arrayList.GetEnumerator();
			}
		}


		public sealed class RegistrationEventArgs
		{
			private String service = "";

			internal RegistrationEventArgs()
			{
			}
			public String Service
			{
				get { return service; }
				set { service = value; }
			}
		}
		public delegate void RegistrationEventHandler(object sender, RegistrationEventArgs args);
		public event RegistrationEventHandler Register;
		public event RegistrationEventHandler Unregister;
	}
}
