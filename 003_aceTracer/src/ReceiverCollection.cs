/*
 * Keeps named IReceiver instances and makes the whole set act as one receiver. Lifecycle calls fan
 * out to every member, and each member's trace, exception and buffered-trace events are re-raised
 * from the collection's own events with the original sender. OnAfterAdd subscribes the bubbling
 * handlers for whichever receiver interfaces an item implements, and OnBeforeRemove and
 * OnBeforeClear detach them again. A lifecycle call that throws is reported through ReceiverError,
 * whose handler decides whether to ignore it, drop that receiver after the loop, or rethrow.
 * Lookups by Type match the exact runtime type only.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

namespace ace.Tracer {
	/// <summary>
	/// the ReceiverCollection provides a way to manage a collection of IReceivers with the NamedCollectionBase
	/// and inherited the "multicasting" ITraceReceiver methods.
	/// </summary>
	[XmlRoot("receivers")]
	[Serializable]
	public class ReceiverCollection : NamedCollectionBase<IReceiver>, ITraceReceiver, IExceptionReceiver, IBufferedTraceReceiver
	{
		#region "-- constructors and distructors --"
		public ReceiverCollection()
		{
		}

		internal ReceiverCollection(int count)
			: base(count)
		{
		}

		#endregion

		/// <summary>
		/// A call of ResumeListening, StartListening, StopListening, SuspendListening of a recevier raised
		/// an exception. This need some handling. Reagarding the value of action, some action should apply to the
		/// hole application. Removing a receiver from collection is also a valid action.
		/// </summary>
		#region "-- ReceiverError --"
		public event EventHandler<ReceiverErrorEventArgs> ReceiverError;

		/// <summary>
		/// Builds the event args, lets any ReceiverError subscribers set Action on them, and
		/// returns that Action. With no subscribers, the result is whatever value
		/// ReceiverErrorEventArgs starts with.
		/// </summary>
		protected virtual ReceiverErrorResult OnReceiverError(ReceiverErrorMethod method, string name, IReceiver receiver, Exception ex)
		{
			ReceiverErrorEventArgs args = new ReceiverErrorEventArgs(method, name, receiver, ex);

			if (ReceiverError != null)
			{
				ReceiverError(this, args);
			}

			return args.Action;
		}

		#endregion

		#region "-- methods for collections --"
		public void Add(string key, IReceiver item)
		{
			this.AddInternal(key, item);
		}

		/// <summary>
		/// Does nothing for a null collection. The key list's capacity is raised up front by the
		/// factory count. Each factory is looked up by the name at its position, and its new
		/// receiver is added under that same name. If a factory throws, receivers added before it
		/// stay in the collection.
		/// </summary>
		public void AddFromFactories(ReceiverFactoryCollection factories)
		{
			if (factories != null)
			{
				this.InnerKeys.Capacity += factories.Count;

				string key;
				for (int index = 0; index < factories.Count; index++)
				{
					key = factories.GetName(index);
					this.AddInternal(key, factories[key].CreateReceiverInstance());
				}
			}
		}

		/// <summary>
		/// Dispose only disposes the members and swallows their exceptions; ClearInternal then
		/// empties the collection. With dispose false, the receivers are dropped from the
		/// collection but not disposed.
		/// </summary>
		public void Clear(bool dispose)
		{
			if (dispose)
			{
				this.Dispose();
			}
			this.ClearInternal();
		}

		/// <summary>
		/// Matching uses GetType().Equals, so derived types and interfaces never match:
		/// Contains(typeof(IReceiver)) is false even when the collection holds receivers. Null
		/// entries are skipped. Find, FindFirst, GetFirstName and GetNames apply the same test.
		/// </summary>
		public bool Contains(Type receiverType)
		{
			bool retVal = false;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				if (pair.Value != null && pair.Value.GetType().Equals(receiverType))
				{
					retVal = true;
					break;
				}
			}

			return retVal;
		}

		public IReceiver[] Find(Type receiverType)
		{
			List<IReceiver> itemList = new List<IReceiver>(this.Count);

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				if (pair.Value != null && pair.Value.GetType().Equals(receiverType))
				{
					itemList.Add(pair.Value);
				}
			}

			return itemList.ToArray();
		}

		public IReceiver FindFirst(Type receiverType)
		{
			IReceiver retVal = null;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				if (pair.Value != null && pair.Value.GetType().Equals(receiverType))
				{
					retVal = pair.Value;
					break;
				}
			}

			return retVal;
		}

		public string GetFirstName(Type receiverType)
		{
			string retVal = null;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				if (pair.Value != null && pair.Value.GetType().Equals(receiverType))
				{
					retVal = pair.Key;
					break;
				}
			}

			return retVal;
		}

		public string[] GetNames(Type receiverType)
		{
			List<string> keyList = new List<string>(this.Count);

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				if (pair.Value != null && pair.Value.GetType().Equals(receiverType))
				{
					keyList.Add(pair.Key);
				}
			}

			return keyList.ToArray();
		}

		public IReceiver Remove(string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			// The receiver is fetched before removal so it can be returned to the caller.
			IReceiver receiver = this.GetItemByKey(name);

			this.RemoveInternal(name);

			return receiver;
		}

		public IReceiver RemoveAt(int index)
		{
			if (index < 0)
			{
				throw new IndexOutOfRangeException(ace.Tracer.Resources.Strings.ERR_INDEX_GREATER_ZERO);
			}
			if (index >= this.Count)
			{
				throw new IndexOutOfRangeException(ace.Tracer.Resources.Strings.ERR_INDEX_OUT_OF_RANGE);
			}

			// Both bounds are already checked; the receiver is captured before removal so it can
			// be returned.
			IReceiver receiver = this[index];

			this.RemoveAtInternal(index);

			return receiver;
		}

		/// <summary>
		/// A receiver may implement several receiver interfaces, and each one it implements gets
		/// its own bubbling handler. The same three checks in OnBeforeRemove and OnBeforeClear undo
		/// them.
		/// </summary>
		protected override void OnAfterAdd(string key, IReceiver item)
		{
			if (item is IBufferedTraceReceiver)
			{
				((IBufferedTraceReceiver)item).BufferedTraceReceived += this.BubbleBufferedTraceReceived;
			}
			if (item is IExceptionReceiver)
			{
				((IExceptionReceiver)item).ExceptionReceived += this.BubbleExceptionReceived;
			}
			if (item is ITraceReceiver)
			{
				((ITraceReceiver)item).TraceReceived += this.BubbleTraceReceived;
			}
		}

		/// <summary>
		/// Detaches the bubbling handlers from every member, so cleared receivers no longer raise
		/// events through this collection.
		/// </summary>
		protected override bool OnBeforeClear()
		{
			IReceiver receiver;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				receiver = pair.Value;

				if (receiver is IBufferedTraceReceiver)
				{
					((IBufferedTraceReceiver)receiver).BufferedTraceReceived -= this.BubbleBufferedTraceReceived;
				}
				if (receiver is IExceptionReceiver)
				{
					((IExceptionReceiver)receiver).ExceptionReceived -= this.BubbleExceptionReceived;
				}
				if (receiver is ITraceReceiver)
				{
					((ITraceReceiver)receiver).TraceReceived -= this.BubbleTraceReceived;
				}
			}

			return true;
		}

		protected override bool OnBeforeRemove(string key)
		{
			// The item is looked up by key before it goes so its handlers can be detached; a null
			// entry is simply skipped.
			IReceiver item = this.GetItemByKey(key);

			if (item != null)
			{
				if (item is IBufferedTraceReceiver)
				{
					((IBufferedTraceReceiver)item).BufferedTraceReceived -= this.BubbleBufferedTraceReceived;
				}
				if (item is IExceptionReceiver)
				{
					((IExceptionReceiver)item).ExceptionReceived -= this.BubbleExceptionReceived;
				}
				if (item is ITraceReceiver)
				{
					((ITraceReceiver)item).TraceReceived -= this.BubbleTraceReceived;
				}
			}

			return true;
		}


		#endregion

		#region "-- events bubbling --"
		private void BubbleBufferedTraceReceived(object sender, BufferedTraceReceivedEventArgs args)
		{
			// The original sender is passed through, so subscribers see which member receiver
			// produced the batch rather than the collection.
			if (BufferedTraceReceived != null) BufferedTraceReceived(sender, args);
		}

		private void BubbleExceptionReceived(object sender, ExceptionReceivedEventArgs args)
		{
			if (ExceptionReceived != null) ExceptionReceived(sender, args);
		}

		private void BubbleTraceReceived(object sender, TraceReceivedEventArgs args)
		{
			if (TraceReceived != null) TraceReceived(sender, args);
		}
		#endregion

		#region "  -- IBufferedTraceReceiver implementation --"
		public event EventHandler<BufferedTraceReceivedEventArgs> BufferedTraceReceived;
		#endregion

		#region "  -- IDisposable implementation --"
		public void Dispose()
		{
			// Each member is disposed in its own try block, so one failing receiver or a null
			// entry doesn't stop the rest from being disposed. The entries themselves stay in the
			// collection.
			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				try
				{
					pair.Value.Dispose();
				}
				catch 
				{ }
			}
		}

		#endregion

		#region "  -- IExceptionReceiver implementation --"
		public event EventHandler<ExceptionReceivedEventArgs> ExceptionReceived;
		#endregion

		#region "  -- IReceiver implementation --"
		/// <summary>
		/// Calls ResumeListening on every member, and on failure the ReceiverError result decides
		/// what happens. RemoveFromCollection queues the key, FailApplication rethrows the original
		/// exception and stops the loop, and any other result continues with the next receiver.
		/// </summary>
		public void ResumeListening()
		{
			List<string> removeKeys = new List<string>(this.InnerItems.Count);
			ReceiverErrorResult result;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				try
				{
					pair.Value.ResumeListening();
				}
				catch (Exception ex)
				{
					result = this.OnReceiverError(ReceiverErrorMethod.ResumeListening, pair.Key, pair.Value, ex);

					switch (result)
					{
						case ReceiverErrorResult.RemoveFromCollection:
							removeKeys.Add(pair.Key);
							break;
						case ReceiverErrorResult.FailApplication:
							throw;
					}
				}
			}

			// Removal waits until the enumeration of InnerItems is over, so the collection isn't
			// changed while it is being walked. After a FailApplication rethrow this step never
			// runs, and the queued keys stay in the collection.
			foreach (string key in removeKeys)
			{
				this.Remove(key);
			}
		}

		/// <summary>
		/// Uses the same failure handling as ResumeListening, reported with
		/// ReceiverErrorMethod.StartListening.
		/// </summary>
		public void StartListening()
		{
			List<string> removeKeys = new List<string>(this.InnerItems.Count);
			ReceiverErrorResult result;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				try
				{
					pair.Value.StartListening();
				}
				catch (Exception ex)
				{
					result = this.OnReceiverError(ReceiverErrorMethod.StartListening, pair.Key, pair.Value, ex);

					switch (result)
					{
						case ReceiverErrorResult.RemoveFromCollection:
							removeKeys.Add(pair.Key);
							break;
						case ReceiverErrorResult.FailApplication:
							throw;
					}
				}
			}

			foreach (string key in removeKeys)
			{
				this.Remove(key);
			}
		}

		/// <summary>
		/// Uses the same failure handling as ResumeListening, reported with
		/// ReceiverErrorMethod.StopListening.
		/// </summary>
		public void StopListening()
		{
			List<string> removeKeys = new List<string>(this.InnerItems.Count);
			ReceiverErrorResult result;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				try
				{
					pair.Value.StopListening();
				}
				catch (Exception ex)
				{
					result = this.OnReceiverError(ReceiverErrorMethod.StopListening, pair.Key, pair.Value, ex);

					switch (result)
					{
						case ReceiverErrorResult.RemoveFromCollection:
							removeKeys.Add(pair.Key);
							break;
						case ReceiverErrorResult.FailApplication:
							throw;
					}
				}
			}

			foreach (string key in removeKeys)
			{
				this.Remove(key);
			}
		}

		/// <summary>
		/// Uses the same failure handling as ResumeListening, reported with
		/// ReceiverErrorMethod.SuspendListening.
		/// </summary>
		public void SuspendListening()
		{
			List<string> removeKeys = new List<string>(this.InnerItems.Count);
			ReceiverErrorResult result;

			foreach (KeyValuePair<string, IReceiver> pair in this.InnerItems)
			{
				try
				{
					pair.Value.SuspendListening();
				}
				catch (Exception ex)
				{
					result = this.OnReceiverError(ReceiverErrorMethod.SuspendListening, pair.Key, pair.Value, ex);

					switch (result)
					{
						case ReceiverErrorResult.RemoveFromCollection:
							removeKeys.Add(pair.Key);
							break;
						case ReceiverErrorResult.FailApplication:
							throw;
					}
				}
			}

			foreach (string key in removeKeys)
			{
				this.Remove(key);
			}
		}

		#endregion

		#region "  -- ITraceReceiver implementation --"
		public event EventHandler<TraceReceivedEventArgs> TraceReceived;
		#endregion
	}
}
