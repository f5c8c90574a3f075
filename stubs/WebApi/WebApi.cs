// Stand-in for the node web API that the setup dialog logs in to: answers its api.php?...&A=mynodes request on
// 127.0.0.1, reached as an HTTP proxy; an https request (CONNECT) is answered over TLS with webapi.pfx, the
// certificate that the build makes beside WebApi.exe. Usage: WebApi.exe PORT ACCOUNTS-FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WebApi
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webapi.pfx"), "");
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true) {
				using (TcpClient client = listener.AcceptTcpClient())
				try {
					Stream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream);
					string[] request = reader.ReadLine().Split(' ');
					while (reader.ReadLine().Length > 0) { }
					if (request[0] == "CONNECT") {
						byte[] established = Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\n");
						stream.Write(established, 0, established.Length);
						SslStream tls = new SslStream(stream);
						tls.AuthenticateAsServer(certificate);
						stream = tls;
						reader = new StreamReader(stream);
						request = reader.ReadLine().Split(' ');
						while (reader.ReadLine().Length > 0) { }
					}
					string target = request[1];
					byte[] body = Encoding.UTF8.GetBytes(Answer(Query(target), File.ReadAllLines(args[1])));
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: "
						+ body.Length + "\r\nConnection: close\r\n\r\n");
					stream.Write(head, 0, head.Length);
					stream.Write(body, 0, body.Length);
					stream.Close();
				} catch (Exception e) {
					Console.Error.WriteLine(e.Message);
				}
			}
		}

		static Dictionary<string, string> Query(string target)
		{
			Dictionary<string, string> query = new Dictionary<string, string>();
			foreach (string pair in target.Substring(target.IndexOf('?') + 1).Split('&')) {
				string[] nameValue = pair.Split(new char[] { '=' }, 2);
				if (nameValue.Length == 2) query[nameValue[0]] = Uri.UnescapeDataString(nameValue[1]);
			}
			return query;
		}

		static string Hex(HashAlgorithm algorithm, string text)
		{
			StringBuilder hex = new StringBuilder();
			foreach (byte b in algorithm.ComputeHash(Encoding.UTF8.GetBytes(text))) hex.Append(b.ToString("x2"));
			return hex.ToString();
		}

		static string Answer(Dictionary<string, string> query, string[] accounts)
		{
			string login, password, salt, action;
			query.TryGetValue("A", out action);
			if (action != "mynodes") return "E Unknown request";
			if (!query.TryGetValue("login", out login) || !query.TryGetValue("password", out password) || !query.TryGetValue("salt", out salt))
				return "E Login, password and salt are needed";
			StringBuilder answer = null;
			foreach (string line in accounts) {
				string[] fields = line.Split(new char[] { ' ' }, 3);
				if (line.StartsWith("#") || fields.Length < 2 || fields[0] != login) continue;
				using (MD5 md5 = MD5.Create())
				using (SHA1 sha1 = SHA1.Create())
					if (Hex(sha1, Hex(md5, fields[1]) + salt + login) != password) continue;
				if (answer == null) answer = new StringBuilder("O");
				if (fields.Length == 3) answer.Append('\n').Append(fields[2]);
			}
			return answer == null ? "E Wrong user name or password" : answer.ToString();
		}
	}
}
