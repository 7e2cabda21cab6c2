using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using TordaTia.Sdk;
using System.Xml.Linq;

namespace TordaTia.Plugin.Java;

/// <summary>The ports one instance listens on.</summary>
internal sealed record TomcatPorts(int Http, int Shutdown, int Debug);

/// <summary>
/// The CATALINA_BASE a project is run against, kept in the IDE's own data directory.
///
/// <para>
/// Keyed by the absolute path of the project's folder, so a project keeps its ports between runs.  No port
/// in the file is taken to be free: each one is tried as a listener, and one something else is already
/// listening on moves the instance to a port of its own.
/// </para>
///
/// <para>
/// The context a project runs as isn't in conf/server.xml: it is a file of its own in conf/Catalina/localhost,
/// rewritten for each run, pointing the context path at the folder or war the build produced.
/// </para>
/// </summary>
internal static class TomcatInstance
{
	/// <summary>The folder, made of the project's name and a checksum of where it is.</summary>
	public static string For(string dataDirectory, string workspace)
	{
		// Trailing separators are trimmed and the path lowercased before hashing, so
		// "C:\Web\Shop\" and "c:\web\shop" get the same instance.
		var path = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		// The first 12 hex characters of the SHA-256, so the folder is the project's name, a dash,
		// and 12 hex digits.
		var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..12];
		return Path.Combine(dataDirectory, "tomcat-instances", Path.GetFileName(path) + "-" + key);
	}

	/// <summary>
	/// The folder's layout, the ports it listens on, and its server.xml rewritten with them.  A folder this
	/// has seen before keeps its ports, so a browser pointed at one isn't pointed at a different project's
	/// next run; one with a port another program already owns moves, told the user.
	/// </summary>
	public static TomcatPorts Prepare(string home, string instance, IOutputPane output)
	{
		// The folders Tomcat expects under a CATALINA_BASE; conf/Catalina/localhost is where the
		// localhost Host looks for context descriptors.
		foreach (var folder in new[] { "conf", "logs", "temp", "work", "webapps", Path.Combine("conf", "Catalina", "localhost") })
		{
			Directory.CreateDirectory(Path.Combine(instance, folder));
		}

		// The installation's own configuration, taken only where this folder hasn't one of its own: whatever
		// is here already may have been edited.
		foreach (var file in Directory.EnumerateFiles(Path.Combine(home, "conf")))
		{
			var copy = Path.Combine(instance, "conf", Path.GetFileName(file));
			if (!File.Exists(copy))
			{
				File.Copy(file, copy);
			}
		}

		var portsFile = Path.Combine(instance, "tordatia.json");
		TomcatPorts? earlier = null;
		// A missing or unparsable file leaves earlier null, so this counts as a first run; read
		// errors other than bad JSON propagate.
		try { earlier = File.Exists(portsFile) ? JsonSerializer.Deserialize<TomcatPorts>(File.ReadAllText(portsFile)) : null; }
		catch (JsonException) { }

		// Each port is asked the way Tomcat itself asks, by opening a listener on it, so one that answers
		// "no" is one Tomcat wouldn't get either.
		var http = earlier?.Http is { } k && IsFree(k) ? k : IsFree(8080) && earlier is null ? 8080 : FreePort();
		if (earlier is not null && http != earlier.Http)
		{
			output.WriteLine($"Port {earlier.Http} is in use by another program, so this folder's Tomcat moves to {http}.");
		}
		// Neither the shutdown nor the debug port has a fixed default; the debug port is chosen
		// even when not debugging, so it stays the same across runs.
		var shutdown = earlier?.Shutdown is { } s && IsFree(s) ? s : FreePort();
		var debug = earlier?.Debug is { } d && IsFree(d) ? d : FreePort();
		var ports = new TomcatPorts(http, shutdown, debug);

		File.WriteAllText(portsFile, JsonSerializer.Serialize(ports));
		// Unlike the other conf files, server.xml is regenerated from the installation's copy
		// every run, so edits to the instance's server.xml don't last.
		File.WriteAllText(Path.Combine(instance, "conf", "server.xml"),
			ServerXml(File.ReadAllText(Path.Combine(home, "conf", "server.xml")), ports));
		return ports;
	}

	/// <summary>
	/// server.xml with this instance's ports in it: the shutdown port on the Server element, AJP connectors
	/// removed, every connector that isn't an SSL one on the HTTP port and bound to loopback, and the Engine
	/// checking for changes every second.
	/// </summary>
	internal static string ServerXml(string original, TomcatPorts ports)
	{
		var document = XDocument.Parse(original, LoadOptions.PreserveWhitespace);
		var root = document.Root!;
		// The root is Server, whose port attribute is the shutdown port.
		root.SetAttributeValue("port", ports.Shutdown);

		// ToList, because removing a connector while enumerating Descendants would disturb the
		// enumeration.
		foreach (var connector in root.Descendants("Connector").ToList())
		{
			// No protocol attribute means Tomcat's default, HTTP/1.1.
			var protocol = (string?)connector.Attribute("protocol") ?? "HTTP/1.1";
			if (protocol.Contains("AJP", StringComparison.OrdinalIgnoreCase))
			{
				// AJP is another way in, for a fronting web server this isn't.
				connector.Remove();
			}
			else if ((string?)connector.Attribute("SSLEnabled") != "true")
			{
				connector.SetAttributeValue("port", ports.Http);
				// Loopback only: nothing outside this machine needs to reach it.
				connector.SetAttributeValue("address", "127.0.0.1");
			}
		}

		// So a descriptor each run rewrites is noticed within a second.
		foreach (var engine in root.Descendants("Engine"))
		{
			engine.SetAttributeValue("backgroundProcessorDelay", 1);
		}

		// Only the declaration and the root are written, so comments outside the root are dropped;
		// with no declaration the text begins with a newline.
		return document.Declaration?.ToString() + Environment.NewLine + root.ToString();
	}

	/// <summary>
	/// The descriptor Tomcat's Host reads a context from: its docBase, not reloadable, and, when the build's
	/// exploded folder is a different one, that folder's WEB-INF/classes mounted ahead of the docBase and its
	/// WEB-INF/lib, where there is one, behind it.
	/// </summary>
	internal static string ContextXml(string docBase, string? exploded)
	{
		var context = new XElement("Context",
			new XAttribute("docBase", docBase),
			new XAttribute("reloadable", "false"));
		// When the exploded folder is the docBase itself, its classes and lib are already in
		// place.
		if (exploded is not null && !SamePath(docBase, exploded))
		{
			var resources = new XElement("Resources");
			foreach (var webInf in new[] { "classes", "lib" })
			{
				// WEB-INF/classes is always mounted, even when it doesn't exist yet; WEB-INF/lib
				// only when it does.
				if (Directory.Exists(Path.Combine(exploded, "WEB-INF", webInf)) || webInf == "classes")
				{
					resources.Add(new XElement(webInf == "classes" ? "PreResources" : "PostResources",
						new XAttribute("className", "org.apache.catalina.webresources.DirResourceSet"),
						new XAttribute("base", Path.Combine(exploded, "WEB-INF", webInf)),
						new XAttribute("webAppMount", "/WEB-INF/" + webInf)));
				}
			}
			context.Add(resources);
		}

		// Built the same way each time, since DeployAsync compares this text with the file to
		// decide whether to rewrite it.
		return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine +
			"<!-- Written by TordaTia Studio for Run and Debug. -->" + Environment.NewLine +
			context + Environment.NewLine;
	}

	/// <summary>
	/// Descriptors in `folder` other than `descriptor` whose docBase is `docBase`: left there, Tomcat would
	/// deploy the same folder under more than one context path.
	/// </summary>
	internal static IEnumerable<string> OtherDescriptorsFor(string folder, string descriptor, string docBase)
	{
		if (!Directory.Exists(folder))
		{
			yield break;
		}

		foreach (var other in Directory.EnumerateFiles(folder, "*.xml"))
		{
			if (SamePath(other, descriptor))
			{
				continue;
			}

			string? otherDocBase;
			// A descriptor that can't be read or parsed is skipped, not allowed to stop the
			// deploy.
			try { otherDocBase = (string?)XDocument.Load(other).Root?.Attribute("docBase"); }
			catch (Exception ex) when (ex is XmlException or IOException) { continue; }
			if (otherDocBase is not null && SamePath(otherDocBase, docBase))
			{
				yield return other;
			}
		}
	}

	/// <summary>A context path's file name, by Tomcat's own convention: "/a#b.xml", "ROOT.xml" for the root.</summary>
	internal static string DescriptorName(string contextPath)
	{
		// "/shop/admin/" gives "shop#admin.xml"; "/" or "" gives "ROOT.xml".
		var name = contextPath.Trim('/');
		return (name.Length == 0 ? "ROOT" : name.Replace('/', '#')) + ".xml";
	}

	/// <summary>Strings the OS treats as the same path: case aside, except on Linux.</summary>
	private static bool SamePath(string a, string b) =>
		string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
			OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

	/// <summary>Nothing is listening on the port: Tomcat's own connector would fail to start on it too.</summary>
	internal static bool IsFree(int port)
	{
		try
		{
			// Not a listener to leave open: the open is the question, "nothing else is here" the answer.
			using var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			return true;
		}
		catch (SocketException)
		{
			return false;
		}
	}

	/// <summary>A port nothing is listening on, as the OS hands one out.</summary>
	private static int FreePort()
	{
		// Port 0 has the OS pick one; it is free when returned, but nothing holds it.
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}
}
