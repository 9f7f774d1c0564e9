/*
 * Computes a checksum over the loaded module's image and ends the process if it differs from a
 * stored value. It walks the PE section table and runs a four-word rolling hash over the data of
 * the sections whose first two name words multiply to one of two keys. For one of those sections,
 * the last 27 words are left out of the hash. The final word of those 27 is the value compared
 * against the hash.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal class IntegrityGuard
{
	internal static unsafe void VerifyModule()
	{
		Module module = typeof(IntegrityGuard).Module;
		byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
		// A handle of -1 makes the method return without checking anything.
		if ((nint)imageBase == -1)
		{
			return;
		}
		string moduleName = module.FullyQualifiedName;
		// A module name starting with '<' makes the code read section data at the raw file offset
		// instead of the virtual address.
		bool flatLayout = moduleName.Length > 0 && moduleName[0] == '<';
		byte* ntHeaders = imageBase + *(uint*)(imageBase + 60);
		ushort sectionCount = *(ushort*)(ntHeaders + 6);
		ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
		uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);
		uint state0 = 1602410429u;
		uint state1 = 183260389u;
		uint state2 = 1252093937u;
		uint state3 = 155963640u;
		uint stored = 0u;
		for (int i = 0; i < sectionCount; i++)
		{
			uint nameKey = section[0] * section[1];
			section += 2;
			if (nameKey == 2381882584u || nameKey == 1118119882u)
			{
				uint words = section[0] >> 2;
				uint* data = (uint*)(imageBase + (flatLayout ? section[3] : section[1]));
				if (nameKey == 2381882584u)
				{
					data += 2;
					words -= 2u;
					words -= 27u;
				}
				for (uint j = 0u; j < words; j++)
				{
					uint value = *data++;
					uint next = (state0 ^ value) + (state1 + state2) + state3;
					state0 = state1;
					state1 = state2;
					state2 = state3;
					state3 = next;
				}
				if (nameKey == 2381882584u)
				{
					for (uint j = 0u; j < 27u; j++)
					{
						stored = *data++;
					}
				}
			}
			section += 8;
		}
		if (stored != state3)
		{
			FailOnTamper();
		}
	}

	internal static void FailOnTamper()
	{
		Environment.FailFast(null);
	}
}
