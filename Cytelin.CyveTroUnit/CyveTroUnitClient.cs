/*
 * Holds one DDE client conversation opened under the task's DDEML instance. Request and
 * StartNotify both run through Transact, which wraps one synchronous DdeClientTransaction in a
 * temporary item string handle. Advise data reaches ProcessCallback, is copied out of its DDEML
 * handle there and is posted to the creating thread's context, where OnAdvise raises Advise.
 * ExchangeInfo holds the conversation handle, which Dispose or a disconnect callback clears.
 */
using System;
using System.Threading;

namespace Cytelin.CyveTroUnit
{
	/// <summary>
	/// One DDE conversation with a server, registered with the CyveTroUnitTask that dispatches its callbacks.
	/// </summary>
	internal sealed class CyveTroUnitClient : IDisposable
	{
		CyveTroUnitTask				_Task = null;
		ExchangeInfo				_Exchange = new ExchangeInfo();
		SynchronizationContext		_Context = null;

		public CyveTroUnitClient(String service, String topic, CyveTroUnitTask task)
		{
			_Task = task;
			// Advise is raised on the thread that created the client, after the DDEML callback has
			// returned, so its handlers may make synchronous requests.
			_Context = SynchronizationContext.Current;
			if (_Context == null)
			{
				// The base SynchronizationContext posts to the thread pool, so without a current
				// context Advise runs on a pool thread.
				_Context = new SynchronizationContext();
			}

			IntPtr ServiceHandle = CyveTroUnit.DdeCreateStringHandle(_Task.InstanceId, service, DDEDefine.CP_WINANSI);
			IntPtr TopicHandle = CyveTroUnit.DdeCreateStringHandle(_Task.InstanceId, topic, DDEDefine.CP_WINANSI);
			_Exchange.Handle = CyveTroUnit.DdeConnect(_Task.InstanceId, ServiceHandle, TopicHandle, IntPtr.Zero);
			// These are freed before the failure check, so neither path leaks the service and
			// topic handles.
			CyveTroUnit.DdeFreeStringHandle(_Task.InstanceId, ServiceHandle);
			CyveTroUnit.DdeFreeStringHandle(_Task.InstanceId, TopicHandle);
			if (_Exchange.Handle == IntPtr.Zero)
			{
				throw new CyveTroUnitException(CyveTroUnitResource.GetString("Exception.ConnectFailed"));
			}
			_Task.RegisterClient(this);
		}


		public void Dispose()
		{
			// A zero handle, left by an earlier Dispose or by an XTYP_DISCONNECT callback, makes
			// Dispose do nothing.
			if (_Exchange.Handle != IntPtr.Zero)
			{
				_Task.UnregisterClient(this);
				CyveTroUnit.DdeDisconnect(_Exchange.Handle);
				_Exchange.Handle = IntPtr.Zero;
			}
		}


		internal ExchangeInfo Exchange
		{
			get { return _Exchange; }
		}


		public byte[] Request(String item, uint format, uint timeout)
		{
			IntPtr Data = Transact(item, format, (uint)DDETransactionType.XTYP_REQUEST, timeout);
			if (Data == IntPtr.Zero)
			{
				throw new CyveTroRequestFailedException(CyveTroUnitResource.GetString("Exception.RequestFailed"));
			}
			// The bytes are copied out first because a synchronous request hands ownership of the
			// data handle to the caller.
			byte[] Result = _Task.GetDataFromHandle(Data);
			CyveTroUnit.DdeFreeDataHandle(Data);
			return Result;
		}


		public void StartNotify(String item, uint format, bool hot, uint timeout)
		{
			// A warm link sends only the change notice, without the data.
			uint Type = (uint)DDETransactionType.XTYP_ADVSTART;
			if (!hot)
			{
				Type |= DDEDefine.XTYPF_NODATA;
			}
			if (Transact(item, format, Type, timeout) == IntPtr.Zero)
			{
				throw new CyveTroRequestFailedException(CyveTroUnitResource.GetString("Exception.StartNotifyFailed"));
			}
		}


		IntPtr Transact(String item, uint format, uint type, uint timeout)
		{
			uint Status = 0;
			IntPtr ItemHandle = CyveTroUnit.DdeCreateStringHandle(_Task.InstanceId, item, DDEDefine.CP_WINANSI);
			// No data is sent. For a request the result is a data handle; for other transactions a
			// nonzero result means success, and zero means failure.
			IntPtr Result = CyveTroUnit.DdeClientTransaction(null, 0, _Exchange.Handle, ItemHandle, format, type, timeout, ref Status);
			CyveTroUnit.DdeFreeStringHandle(_Task.InstanceId, ItemHandle);
			return Result;
		}


		internal IntPtr ProcessCallback(uint uType, uint uFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, uint dwData1, uint dwData2)
		{
			switch (uType)
			{
				case (uint)DDETransactionType.XTYP_ADVDATA:
					NotifyEventArgs args = new NotifyEventArgs();
					args.Item = _Task.GetStringFromHandle(hsz2);
					args.Data = _Task.GetDataFromHandle(hData);
					// hData is valid only during the callback, so the item name and data are
					// copied before posting.
					_Context.Post(new SendOrPostCallback(OnAdvise), args);
					return new IntPtr(DDEDefine.DDE_FACK);

				case (uint)DDETransactionType.XTYP_DISCONNECT:
					_Exchange.Handle = IntPtr.Zero;
					break;
			}
			return IntPtr.Zero;
		}


		void OnAdvise(object state)
		{
			if (Advise != null)
			{
				Advise(this, (NotifyEventArgs)state);
			}
		}


		internal sealed class ExchangeInfo
		{
			internal IntPtr Handle = IntPtr.Zero;
		}


		public sealed class NotifyEventArgs
		{
			public String Item;
			public byte[] Data;
		}
		public delegate void NotifyEventHandler(object sender, NotifyEventArgs args);
		public event NotifyEventHandler Advise;
	}
}
