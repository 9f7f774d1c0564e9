using System;
using System.Reflection;
using System.Runtime.InteropServices;

internal class IntegrityChecker
{
    internal static unsafe void CheckImageChecksum()
    {
        Module currentModule = typeof(IntegrityChecker).Module;
        byte* image = (byte*)(void*)Marshal.GetHINSTANCE(currentModule);
        if ((nint)image == -1) return;
        string name = currentModule.FullyQualifiedName;
        bool isFileLayout = name.Length > 0 && name[0] == '<';
        byte* ntHeaders = image + *(uint*)(image + 60);
        ushort sectionCount = *(ushort*)(ntHeaders + 6);
        ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
        uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);
        uint state0 = 61439231U;
        uint state1 = 922076202U;
        uint state2 = 819681903U;
        uint state3 = 1877217332U;
        uint storedChecksum = 0;
        for (int i = 0; i < sectionCount; i++)
        {
            uint sectionKey = section[0] * section[1];
            section += 2;
            if (sectionKey == 2381882584U || sectionKey == 1118119882U)
            {
                uint wordCount = section[0] >> 2;
                uint offset = isFileLayout ? section[3] : section[1];
                uint* data = (uint*)(image + offset);
                if (sectionKey == 2381882584U)
                {
                    data += 2;
                    wordCount -= 2;
                    wordCount -= 27;
                }
                for (uint j = 0; j < wordCount; j++)
                {
                    uint word = *data;
                    data++;
                    uint next = (state0 ^ word) + (state1 + state2) + state3;
                    state0 = state1;
                    state1 = state2;
                    state2 = state3;
                    state3 = next;
                }
                if (sectionKey == 2381882584U)
                {
                    for (uint j = 0; j < 27U; j++)
                    {
                        storedChecksum = *data;
                        data++;
                    }
                }
            }
            section += 8;
        }
        if (storedChecksum != state3)
        {
            FailIntegrityCheck();
        }
    }

    internal static void FailIntegrityCheck()
    {
        Environment.FailFast(null);
    }
}
