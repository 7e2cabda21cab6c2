using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Reads just enough of a class file to name its enum constants.
/// </summary>
internal static class ClassFile {
	const int AccEnum = 0x4000;

	/// <summary>The enum constants of a class file, in declaration order.</summary>
	public static IReadOnlyList<string> EnumConstants(Stream stream) {
		using MemoryStream buffer = new();
		// BinaryReader disposes the stream it wraps, so reading from a copy leaves the caller's
		// stream open.
		stream.CopyTo(buffer);
		buffer.Position = 0;
		using BinaryReader reader = new(buffer);

		if (U4(reader) != 0xCAFEBABE) throw new InvalidDataException("Not a class file.");
		reader.ReadBytes(4); // minor + major version

		int count = U2(reader);
		Dictionary<int, string> utf8 = [];
		// Constant pool indices start at 1, and the UTF-8 entries are stored under the index that
		// field names refer to.
		for (int i = 1; i < count; i++) {
			byte tag = reader.ReadByte();
			switch (tag) {
				case 1:
					utf8[i] = Encoding.UTF8.GetString(reader.ReadBytes(U2(reader)));
					break;
				case 7: case 8: case 16: case 19: case 20:    // Class, String, MethodType, Module, Package
					reader.ReadBytes(2);
					break;
				case 15:                                      // MethodHandle
					reader.ReadBytes(3);
					break;
				case 3: case 4: case 9: case 10: case 11: case 12: case 17: case 18:
					reader.ReadBytes(4);                      // two-byte fields pairs
					break;
				case 5: case 6:                               // Long, Double take two slots
					reader.ReadBytes(8);
					// A Long or Double fills two indices, so skipping one keeps later indices
					// aligned with the references.
					i++;
					break;
				default:
					throw new InvalidDataException($"Unknown constant pool tag {tag}.");
			}
		}

		// The class access flags follow the pool; a class without the enum flag yields an empty
		// list.
		if ((U2(reader) & AccEnum) == 0) return [];
		reader.ReadBytes(4);                                  // this + super

		reader.ReadBytes(U2(reader) * 2);                     // interfaces
		List<string> constants = [];
		int fields = U2(reader);
		for (int i = 0; i < fields; i++) {
			int access = U2(reader);
			int name = U2(reader);
			reader.ReadBytes(2);                               // descriptor
			int attributes = U2(reader);
			for (int a = 0; a < attributes; a++) {
				reader.ReadBytes(2);
				reader.ReadBytes((int) U4(reader));
			}
			// Only fields flagged as enum constants count, kept in the order the fields are
			// stored.
			if ((access & AccEnum) != 0 && utf8.TryGetValue(name, out string? constant)) constants.Add(constant);
		}
		return constants;
	}

	static int U2(BinaryReader reader) {
		int a = reader.ReadByte();
		int b = reader.ReadByte();
		return a << 8 | b;
	}

	/// <summary>
	/// Big-endian: U2 0xCAFE then 0xBABE gives 0xCAFEBABE.
	/// </summary>
	static uint U4(BinaryReader reader) => (uint) (U2(reader) << 16 | U2(reader));
}
