/*
 * Provides two ICommChannel transports, a serial port and a TCP client, which a caller drives
 * through the same Open, Write, Read and Close calls. The serial channel reports a per-character
 * transmission time and no auto-reconnect. The TCP channel reports no character timing and does
 * report auto-reconnect, and its Reopen rebuilds the client. Timeouts are in milliseconds and are
 * passed to the underlying SerialPort, TcpClient or wait handle.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Threading;

namespace Modbus_net
{
	public class SerialChannel : ICommChannel
	{
		SerialPort mPort;
		uint mParityBits;
		float mStopBits;
		
        public SerialChannel(string portName, uint baud, uint dataBits, Parity parity, StopBits stopBits)
		{
			mPort=new SerialPort();
			mPort.PortName=portName;
			mPort.BaudRate=(int)baud;
			mPort.DataBits=(int)dataBits;
			mPort.Parity=parity;
			mPort.StopBits=stopBits;

			// Parity adds one bit per character unless it is None; the stop-bit count is kept as a
			// float so that 1.5 can enter CharacterTime.
			mParityBits = (uint)(mPort.Parity == Parity.None ? 0 : 1);
			switch(mPort.StopBits)
			{
				case StopBits.One:
					mStopBits=1;
					break;
				case StopBits.OnePointFive:
					mStopBits=1.5f;
					break;
				case StopBits.Two:
					mStopBits=2;
					break;
				default:
					mStopBits=0;
					break;
			}
		}
	    public void Open()
		{
			mPort.Open();
		}
		public void Reopen()
		{
		}
		public void Close()
		{
			mPort.Close();
		}

		public void Flush()
		{
			if(IsOpen)
			{
				mPort.DiscardInBuffer();
				mPort.DiscardOutBuffer();
			}
		}
		public bool IsOpen{ get { return mPort.IsOpen; } }

		public uint ConnectTimeout { get { return 0; }  set {} }

		public uint WriteTimeout { get { return (uint)mPort.WriteTimeout; } set { mPort.WriteTimeout=(int)value; } }
		public uint ReadTimeout { get { return (uint)mPort.ReadTimeout; } set { mPort.ReadTimeout=(int)value; } }

		public bool UseCharacterTimeout { get { return true; } }
		public bool UseAutoReconnect { get { return false; } }	    
		
		public string ChannelName { get { return mPort.PortName; } }
		
		/// <summary>
		/// Milliseconds to send the given characters, counting one start bit plus the parity, data
		/// and stop bits per character and rounding up. Example: 9600 baud with 8 data bits, no
		/// parity and one stop bit is 10 bits per character, so 3 characters give 3000 * 10 / 9600
		/// = 3.125, returned as 4.
		/// </summary>
		public uint CharacterTime(uint nrOfCharacters)
		{
			return (uint)Math.Ceiling((float)(nrOfCharacters*1000)*(1u + mParityBits + mPort.DataBits + mStopBits)/mPort.BaudRate);
		}
		 
		public void Write(byte[] data, int start, int length)
		{
			mPort.Write(data, start, length);
		}
		public ushort Read(ref byte[] data, int start, int maxSize)
		{
			return (ushort)mPort.Read(data, start, maxSize);
		}
	}
	
	public class TCPChannel : ICommChannel
	{
		TcpClient mConnection;
		NetworkStream mStream;
		IPEndPoint mDestination;
		uint mConnectTimeout;
		uint mWriteTimeout;
		uint mReadTimeout;
       	    		 
		public TCPChannel(IPEndPoint endPoint)
		{
			mDestination=endPoint;
			mConnection=new TcpClient();
		}
       	        	                				  
		public void Open()
		{
			// Linger enabled with zero time makes Close reset the connection at once instead of
			// waiting to send buffered data.
			mConnection.LingerState=new LingerOption(true, 0);
			// ConnectTimeout must be set before Open: at its default of 0 the wait does not block,
			// so only a connect that finished at once avoids a TimeoutException.
			TcpConnectWithTimeout(mConnection, mDestination, mConnectTimeout);							
			mStream=mConnection.GetStream();
		}
		public void Reopen()
		{
			// A TcpClient cannot connect again once closed, so a fresh one, with the same
			// timeouts, replaces it before Open.
			mConnection.Close();
			mConnection=new TcpClient() { SendTimeout=(int)mWriteTimeout, ReceiveTimeout=(int)mReadTimeout };
			Open();
		}
		public void Close()
		{
			mStream?.Dispose();
			mConnection.Close();
		}

		public void Flush()
		{
		}
		public bool IsOpen { get { return (mConnection.Client!=null && mConnection.Connected); } }
						
		public uint ConnectTimeout { get { return mConnectTimeout; } set { mConnectTimeout=value; } }
					
		/// <summary>
		/// Both setters also keep a copy, so Reopen can apply the same values to its new TcpClient.
		/// </summary>
		public uint WriteTimeout { get { return (uint)mConnection.SendTimeout; } set { mWriteTimeout=value; mConnection.SendTimeout=(int)value; } }
		public uint ReadTimeout { get { return (uint)mConnection.ReceiveTimeout; } set { mReadTimeout=value; mConnection.ReceiveTimeout=(int)value; } }

		public bool UseCharacterTimeout { get { return false; } }
		public bool UseAutoReconnect { get { return true; } }
		
		public string ChannelName { get { return mDestination.ToString(); } }
		
		public uint CharacterTime(uint nrOfCharacters)
		{
			return uint.MaxValue;
		}
		public void Write(byte[] data, int start, int length)
		{
			mStream.Write(data, start, length);
		}
		public ushort Read(ref byte[] data, int start, int maxSize)
		{
			// NetworkStream.Read returns 0 when the remote side has closed the connection, and the
			// count is cast to ushort.
			return (ushort)mStream.Read(data, start, maxSize);
		}
		
		void TcpConnectWithTimeout(TcpClient tcp, IPEndPoint endpoint, uint timeout)
       	{
       		//See: http://msdn.microsoft.com/en-us/library/system.net.sockets.tcpclient.beginconnect.aspx
            // Start an asynchronous request for a remote host connection.
            IAsyncResult result = tcp.BeginConnect(endpoint.Address, endpoint.Port, null, null);
            
			WaitHandle wait=result.AsyncWaitHandle;
			
			try
			{
	            // On timeout the client is closed, so this TcpClient cannot be used for another
	            // connect; EndConnect below rethrows any connection error.
	            if (!result.AsyncWaitHandle.WaitOne((int)timeout, false))
	            {
	            	tcp.Close();
	                throw new TimeoutException();
	            }

	            
	            // We are connected successfully.
	            tcp.EndConnect(result);        
			}
			finally
			{
				// A connect that completed at once hands back a shared, already completed handle
				// that later connects use too, so only a handle of its own is released.
				if(!result.CompletedSynchronously)
					wait.Close();
			}
		}
	}

}
