// Stand-in for the outside fieldbus library DD.Comm (see README.md): the simulated network of drives that
// the stand-in answers from, read from one data file (simulation.txt, whose comment lines explain its format).
namespace DD.Comm
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Plugins, buses, the drives' parameter table, PCD words and files, as the data file describes them.
	/// </summary>
	class Simulation
	{
		public readonly List<API.BusPluginDesc> Plugins = new List<API.BusPluginDesc>();
		public readonly List<Bus> Buses = new List<Bus>();
		public readonly List<ParamRow> Params = new List<ParamRow>();
		public readonly List<ParamRow> Pcd = new List<ParamRow>();
		public readonly List<DriveFile> Files = new List<DriveFile>();

		/// <summary>
		/// DDCOMM_SIMULATION, else simulation.txt in the program's folder, where the build copies it beside this
		/// assembly.
		/// </summary>
		public static string FilePath
		{
			get
			{
				return Environment.GetEnvironmentVariable("DDCOMM_SIMULATION")
					?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "simulation.txt");
			}
		}

		/// <summary>
		/// Throws IOException for a missing file and FormatException (or another parse error) for a malformed one.
		/// </summary>
		public static Simulation Load(string path)
		{
			Simulation sim = new Simulation();
			var fileKinds = new Dictionary<string, int[]>();
			string folder = null;
			foreach (string line in File.ReadAllLines(path))
			{
				if (line.Trim() == "" || line.StartsWith("#"))
					continue;
				string[] f = line.Split('|');
				switch (f[0])
				{
					case "plugin":
						API.BusPluginDesc desc = new API.BusPluginDesc();
						desc.busTypeName = f[1];
						desc.busTypeDesc = f[2];
						desc.protocol = f[3];
						desc.bus = f[4];
						desc.provider = f[5];
						desc.capabilities = Convert.ToUInt32(f[6], 16);
						desc.copyright = API.OwnCopyright;
						desc.version = API.OwnVersion;
						sim.Plugins.Add(desc);
						break;
					case "bus":
						sim.Buses.Add(new Bus(sim, f[1], sim.Plugins.Find(p => p.busTypeName == f[2]), f[3]));
						break;
					case "param":
						sim.Params.Add(new ParamRow(f));
						break;
					case "pcd":
						sim.Pcd.Add(sim.Params.First(r => r.Number == ushort.Parse(f[1]) && r.Index == ushort.Parse(f[2])));
						break;
					case "files":
						folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), f[1]);
						break;
					case "file":
						fileKinds[f[1]] = new int[] { Convert.ToInt32(f[2], 16), int.Parse(f[3]) };
						break;
					default:
						throw new FormatException("Unknown record in " + path + ": " + line);
				}
			}
			if (folder != null)
			{
				foreach (string file in Directory.GetFiles(folder).OrderBy(Path.GetFileName, StringComparer.Ordinal))
				{
					int[] kind;
					if (!fileKinds.TryGetValue(Path.GetFileName(file), out kind))
						kind = new int[2];
					sim.Files.Add(new DriveFile { Path = file, Type = kind[0], Version = kind[1] });
				}
			}
			return sim;
		}

		/// <summary>
		/// File "0" is the directory; "1", "2", ... are the files in name order. Null for any other name.
		/// </summary>
		public byte[] FileData(string fileName)
		{
			int number;
			if (!int.TryParse(fileName, out number) || number < 0 || number > Files.Count)
				return null;
			if (number > 0)
				return File.ReadAllBytes(Files[number - 1].Path);

			// One record a file: length byte (counting itself), big-endian type, version and size, ASCII name.
			MemoryStream directory = new MemoryStream();
			foreach (DriveFile file in Files)
			{
				byte[] name = Encoding.ASCII.GetBytes(Path.GetFileName(file.Path));
				directory.WriteByte((byte)(9 + name.Length));
				directory.Write(BigEndian(file.Type, 2), 0, 2);
				directory.Write(BigEndian(file.Version, 2), 0, 2);
				directory.Write(BigEndian(new FileInfo(file.Path).Length, 4), 0, 4);
				directory.Write(name, 0, name.Length);
			}
			return directory.ToArray();
		}

		public static byte[] BigEndian(long value, int size)
		{
			byte[] bytes = new byte[size];
			for (int i = size - 1; i >= 0; --i, value >>= 8)
				bytes[i] = (byte)value;
			return bytes;
		}

		/// <summary>
		/// A value in bytes: numbers big-endian in the type's size, Float as its IEEE bits, Bytes as they are, the
		/// text-like types as the ASCII of their text.
		/// </summary>
		public static byte[] ValueBytes(Param.Type type, string text)
		{
			switch (type)
			{
				case Param.Type.Bool:
					return new byte[] { (byte)(bool.Parse(text) ? 1 : 0) };
				case Param.Type.Float:
					return BigEndian(BitConverter.ToInt32(BitConverter.GetBytes(float.Parse(text)), 0), 4);
				case Param.Type.Bytes:
					return text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(b => Convert.ToByte(b, 16)).ToArray();
				case Param.Type.String:
				case Param.Type.Time:
				case Param.Type.DateTime:
				case Param.Type.TimeOfDay:
				case Param.Type.TimeDiff:
				case Param.Type.TimeDiffWithDate:
					return Encoding.ASCII.GetBytes(text);
				case Param.Type.Int8:
				case Param.Type.UInt8:
				case Param.Type.Byte:
					return BigEndian(long.Parse(text), 1);
				case Param.Type.Int16:
				case Param.Type.UInt16:
				case Param.Type.N2:
				case Param.Type.V2:
				case Param.Type.Word:
					return BigEndian(long.Parse(text), 2);
				default:
					return BigEndian(long.Parse(text), 4);
			}
		}
	}

	/// <summary>
	/// A bus with its configuration, written a=v;b=w. Its attribute Nodes lists the addresses of the drives present.
	/// </summary>
	class Bus
	{
		readonly Simulation m_sim;
		public readonly string Id;
		public readonly API.BusPluginDesc Plugin;
		public readonly string DefaultConfiguration;
		public Dictionary<string, string> Configuration;
		/// <summary>
		/// The addresses that the last scan found.
		/// </summary>
		public List<string> Scanned = new List<string>();
		readonly Dictionary<string, Node> m_nodes = new Dictionary<string, Node>();

		public Bus(Simulation sim, string id, API.BusPluginDesc plugin, string defaultConfiguration)
		{
			m_sim = sim;
			Id = id;
			Plugin = plugin;
			DefaultConfiguration = defaultConfiguration;
			Configuration = ParseConfiguration(defaultConfiguration);
		}

		public string[] Present
		{
			get
			{
				string nodes;
				if (!Configuration.TryGetValue("Nodes", out nodes))
					return new string[0];
				return nodes.Split(',').Select(n => n.Trim()).Where(n => n != "").ToArray();
			}
		}

		/// <summary>
		/// The drive at an address present now, with the values it keeps; null for any other address.
		/// </summary>
		public Node NodeAt(string address)
		{
			if (Array.IndexOf(Present, address) < 0)
				return null;
			Node node;
			if (!m_nodes.TryGetValue(address, out node))
				m_nodes[address] = node = new Node(m_sim);
			return node;
		}

		/// <summary>
		/// Null when a piece between semicolons has no attribute name before its '='.
		/// </summary>
		public static Dictionary<string, string> ParseConfiguration(string text)
		{
			var configuration = new Dictionary<string, string>();
			foreach (string pair in text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				if (eq <= 0)
					return null;
				configuration[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
			}
			return configuration;
		}

		public static string FormatConfiguration(IEnumerable<KeyValuePair<string, string>> configuration)
		{
			return String.Join(";", configuration.Select(a => a.Key + "=" + a.Value));
		}
	}

	/// <summary>
	/// A drive: its own parameter values, as text, and its PCD buffer.
	/// </summary>
	class Node
	{
		public readonly Simulation Sim;
		public readonly Dictionary<ParamRow, string> Values;
		public uint[] Pcd;
		public DateTime PcdTime;

		public Node(Simulation sim)
		{
			Sim = sim;
			Values = sim.Params.ToDictionary(r => r, r => r.Default);
		}
	}

	/// <summary>
	/// One row of the parameter table: param|number|index|type|default|lower|upper|units|flags|extra info|name|description.
	/// Everything after the default may be left empty.
	/// </summary>
	class ParamRow
	{
		public readonly ushort Number, Index, Flags;
		public readonly Param.Type Type;
		public readonly string Default, Name, Description;
		public readonly long? Lower, Upper;
		public readonly uint? ExtraInfo;
		public readonly Param.PhysicalSize Units;

		public ParamRow(string[] f)
		{
			Number = ushort.Parse(f[1]);
			Index = ushort.Parse(f[2]);
			Type = (Param.Type)Enum.Parse(typeof(Param.Type), f[3]);
			Default = f[4];
			if (Field(f, 5) != null) Lower = long.Parse(f[5]);
			if (Field(f, 6) != null) Upper = long.Parse(f[6]);
			if (Field(f, 7) != null) Units = (Param.PhysicalSize)Enum.Parse(typeof(Param.PhysicalSize), f[7]);
			if (Field(f, 8) != null) Flags = Convert.ToUInt16(f[8], 16);
			if (Field(f, 9) != null) ExtraInfo = Convert.ToUInt32(f[9], 16);
			Name = Field(f, 10);
			Description = Field(f, 11);
		}

		static string Field(string[] f, int i)
		{
			return i < f.Length && f[i] != "" ? f[i] : null;
		}

		/// <summary>
		/// The attributes that this row has: type, elements, size and default always, the others where given.
		/// </summary>
		public API.ParamInfoAttributeMask Attributes
		{
			get
			{
				var mask = API.ParamInfoAttributeMask.ParamType | API.ParamInfoAttributeMask.NoOfArrElems
					| API.ParamInfoAttributeMask.Size | API.ParamInfoAttributeMask.DefaultValue;
				if (Name != null) mask |= API.ParamInfoAttributeMask.Name;
				if (Description != null) mask |= API.ParamInfoAttributeMask.Description;
				if (Lower != null) mask |= API.ParamInfoAttributeMask.LowerLimit;
				if (Upper != null) mask |= API.ParamInfoAttributeMask.UpperLimit;
				if (ExtraInfo != null) mask |= API.ParamInfoAttributeMask.ExtraInfo;
				return mask;
			}
		}

		/// <summary>
		/// Whether a value lies within the row's limits; a row without limits takes any value.
		/// </summary>
		public bool InLimits(string value)
		{
			if (Lower == null && Upper == null)
				return true;
			double number = Type == Param.Type.Bool ? (bool.Parse(value) ? 1 : 0) : double.Parse(value);
			return (Lower == null || number >= Lower) && (Upper == null || number <= Upper);
		}
	}

	class DriveFile
	{
		public string Path;
		public int Type, Version;
	}
}
