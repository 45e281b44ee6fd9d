/*
 * Serves HTTP on loopback for the job tests. The constructor binds and starts a background thread
 * running Serve, which takes one connection at a time: it reads the header, records the request
 * line under a lock on Requests, reads any body, writes the answer function's reply and closes the
 * connection. Dispose stops the listener, which makes the blocked accept throw and ends the
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BootStrapper.Tests
{
	/// <summary>
	/// A web server on 127.0.0.1 that answers each request with what its function gives for the
	/// request line ("GET /path HTTP/1.1"), and keeps the request lines it saw.
	/// </summary>
	public sealed class Listener : IDisposable
	{
		private readonly TcpListener listener;
		private readonly Func<string, string> answer;
		public readonly List<string> Requests = new List<string>();

		public Listener(int port, Func<string, string> answer)
		{
			this.answer = answer;
			listener = new TcpListener(IPAddress.Loopback, port);
			// Lets a fixed port such as 80 be bound again right after an earlier Listener released
			// it.
			listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// A port that nothing listens on.
		/// </summary>
		public static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		/// <summary>
		/// An HTTP response with that status line, Server header and body.
		/// </summary>
		public static string Response(string status, string server, string contentType, string body)
		{
			// Content-Length counts UTF-8 bytes, e.g. 13 for "<html></html>"; Connection: close
			// matches Serve closing after one reply.
			return "HTTP/1.1 " + status + "\r\nServer: " + server + "\r\nContent-Type: " + contentType
				+ "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
		}

		private void Serve()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				using (client)
				{
					NetworkStream stream = client.GetStream();
					string head = ReadHead(stream);
					string requestLine = head.Split('\r')[0];
					lock (Requests)
						Requests.Add(requestLine);
					// A client that waits for 100 Continue sends no body until it gets one, so
					// this comes before the body is read.
					if (head.IndexOf("Expect: 100-continue", StringComparison.OrdinalIgnoreCase) >= 0)
						Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
					foreach (string line in head.Split('\n'))
					{
						if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						{
							// "Content-Length:" is 15 characters, so "Content-Length: 42" yields
							// 42 after Trim; the loop ends when the body is full or Read returns
							// 0.
							byte[] body = new byte[int.Parse(line.Substring(15).Trim())];
							for (int read = 0, n = 1; read < body.Length && n > 0; read += n)
								n = stream.Read(body, read, body.Length - read);
						}
					}
					Write(stream, answer(requestLine));
				}
			}
		}

		private static string ReadHead(Stream stream)
		{
			StringBuilder head = new StringBuilder();
			int b;
			// Reads byte by byte up to the blank line that ends the header, so no body byte is
			// consumed here; at end of stream it returns what it has.
			while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0)
				head.Append((char)b);
			return head.ToString();
		}

		private static void Write(Stream stream, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
