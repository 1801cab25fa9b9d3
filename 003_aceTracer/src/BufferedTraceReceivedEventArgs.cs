/*
 * Defines the fixed-layout record that carries one trace message, the level and message enums it
 * uses, and the event-args type that hands a batch of those records to subscribers. A receiver
 * copies the filled part of its TraceData buffer into BufferedTraceReceivedEventArgs, which
 * exposes it read-only by index or by enumeration. The IReceiver family defines the
 * Start/Stop/Suspend/Resume lifecycle and the events that receivers raise. ReceiverErrorMethod and
 * ReceiverErrorResult describe a failed lifecycle call and what should happen next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ace.Tracer
{
  /// <summary>
  /// Pack = 1 removes alignment padding, so each field sits right after the previous one and the
  /// byte counts noted below add up directly. CharSet.Unicode makes each ByValTStr character two
  /// bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
  public struct TraceData {
    // 1 byte
    public byte Version;
		// 1 byte
		public byte MessageLevel;
    // 4 bytes
    [MarshalAs(UnmanagedType.U4)]
    public uint ProcessId;
    // 4 bytes
    [MarshalAs(UnmanagedType.U4)]
    public uint ThreadId;

    // 4 bytes
    [MarshalAs(UnmanagedType.U4)]
    public MessageType MsgType;

    // 4 bytes
    [MarshalAs(UnmanagedType.U4)]
    public uint Line;

    // 50 wchar_t = 100 bytes
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
    public string AppName;

    // 260 wchar_t = 520 bytes
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string File;

    // 7744 wchar_t = 15488 bytes
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7744)]
    public string TextBuffer;

    public byte HasMoreData;

    /// <summary>
    /// 128 wchar_t = 256 bytes; with this field the record reaches 16383 bytes before the pad.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string User;

    /// <summary>
    /// 1 pad byte fills the record to 16384 bytes (no StructLayout Size: Mono rejects value types
    /// of 10000 bytes or more as arguments).
    /// </summary>
#pragma warning disable 169
    private byte _padding;
#pragma warning restore 169
  }
  /// <summary>
  /// Stored as a 4-byte unsigned value so it matches the U4 marshalling of TraceData.MsgType.
  /// </summary>
  public enum MessageType : uint {
    //0
    Error = 0,
    //1
    Warning,
    //2
    Info,
    //3
    Question,
    //4
    Success,
    //5
    Party,
    //6
    Nuke,
    //7
    Value,
		//8
		Scope,
		//9
		InitTrace
  }

	/// <summary>
	/// Members are defined relative to each other and resolve to: dl_stack and dl_nuke 10, dl_error
	/// 20, dl_party 30, dl_warning, dl_success and dl_watch 40, dl_question 50, dl_default 64,
	/// dl_info 70, dl_scope 80, dl_value 90. Members sharing a value compare equal, and converting
	/// such a value to a name may yield any of them.
	/// </summary>
	public enum TraceDefaultLevel : byte
	{
		dl_default = 64,
		dl_nuke = TraceDefaultLevel.dl_stack,
		dl_error = TraceDefaultLevel.dl_party - 10,
		dl_party = TraceDefaultLevel.dl_question - 20,
		dl_warning = TraceDefaultLevel.dl_question - 10,
		dl_success = TraceDefaultLevel.dl_question - 10,
		dl_watch = TraceDefaultLevel.dl_question - 10,
		dl_question = TraceDefaultLevel.dl_info - 20,
		dl_info = TraceDefaultLevel.dl_scope - 10,
		dl_scope = TraceDefaultLevel.dl_value - 10,
		dl_value = TraceDefaultLevel.dl_stack + 80,
		dl_stack = 10
	}

  [Serializable]
  public enum ReceiverErrorMethod
  {
    StartListening = 1,
    StopListening = 2,
    ResumeListening = 3,
    SuspendListening = 4
  }

  [Serializable]
  public enum ReceiverErrorResult
  {
    Ignore = 1,
    RemoveFromCollection = 2,
    FailApplication = 3
  }

  [Serializable]
  public class BufferedTraceReceivedEventArgs : EventArgs, IEnumerable<TraceData>
  {
    #region "-- constructors for getting contructed --"
    /// <summary>
    /// Copies the first lastPos records into a new array, so the caller can refill its buffer after
    /// raising the event. A lastPos of 0 gives an empty batch, a negative lastPos fails when
    /// allocating, and one beyond buffer.Length makes Array.Copy throw.
    /// </summary>
    public BufferedTraceReceivedEventArgs(TraceData[] buffer, int lastPos)
    {
      this._size = lastPos;
      this._data = new TraceData[lastPos];
      Array.Copy(buffer, this._data, lastPos);
    }
    #endregion

    // direct access by index
    public TraceData this[int index]
    {
      get
      {
        // Bounds are checked against _size rather than left to the array, so the error is an
        // ArgumentOutOfRangeException naming the index parameter.
        if (index < 0)
        {
          throw new ArgumentOutOfRangeException("index");
        }
        else if (index >= this._size)
        {
          throw new ArgumentOutOfRangeException("index");
        }
        return this._data[index];
      }
    }

    // the incapsulated array
    [DebuggerBrowsable(DebuggerBrowsableState.Collapsed)]
    private TraceData[] _data;

    // the size of the collection
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _size;

    #region IEnumerable<TraceData> Members

    public IEnumerator<TraceData> GetEnumerator()
    {
      // Hands the enumerator the whole array plus the logical count set in the constructor.
      return new TraceDataBufferEnumerator(_data, this._size, false);
    }

    public int Count
    {		
			get { return this._size; }
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    #endregion
  }


  public interface IBufferedTraceReceiver : IReceiver, IDisposable {
    event EventHandler<BufferedTraceReceivedEventArgs> BufferedTraceReceived;
  }

  public interface IExceptionReceiver : IReceiver, IDisposable
  {
    event EventHandler<ExceptionReceivedEventArgs> ExceptionReceived;
  }

  /// <summary>
  /// This is the lifecycle every receiver exposes; ReceiverCollection forwards each call to all of
  /// its members.
  /// </summary>
  public interface IReceiver : IDisposable
  {
    void SuspendListening();
    void ResumeListening();
    void StartListening();
    void StopListening();
  }

  public interface IReceiverFactory
  {
    IReceiver CreateReceiverInstance();
    bool SupportsInterface(Type interfaceType);
  }


  public interface ITraceListener
  {
    void OnTraceException(int level, int stackLevel, int indent, Exception ex);

    void OnTraceMessage(MessageType type, int level, int indent, string text);

    string Name { get; set; }

    bool CallRecursiveOnExceptions { get; }
  }

  public interface ITraceListenerEx : ITraceListener
  {
    void OnTraceMessage(TraceData data);
  }

  public interface ITraceReceiver : IReceiver, IDisposable
  {
    event EventHandler<TraceReceivedEventArgs> TraceReceived;
  }

  [Serializable]
  public enum SharedMemoryType
  {
    Owner = 1,
    Slave = 2,
    Writer = 3
  }

}
