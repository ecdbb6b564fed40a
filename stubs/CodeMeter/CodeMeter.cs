// Stand-in for the Wibu CodeMeter runtime and its .NET API, which can't be had here:
// only the types and members that generater.cs uses. Its CmContainers are the lines of the
// text file named by the environment variable CODEMETER_CONTAINERS, one container a line:
//   <box mask> <serial number> <product id major> <product id minor> <firm code>:<product code> ...
// where a product id major of "-" marks a container that is no CmActLicense (a dongle).
// It stands for a licence server that always refuses: no entry is ever activated.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CodeMeter
{
    public enum CmAccessOption { Local }

    public enum CmGetBoxesOption { AllPorts, Act }

    public enum CmGetInfoOption { ActLicenseInfo, EntryInfo, BoxTime }

    public enum CmActLicenseControlOption { CMACT_CONTROL_LEGACY_RAU }

    public class CmAccess
    {
        [Flags]
        public enum Option { Subsystem = 1, Force = 2 }
    }

    public class CmAccess2
    {
        public CmAccess.Option Ctrl;
        public uint BoxMask;
        public uint SerialNumber;
        public uint FirmCode;
        public uint ProductCode;
    }

    public class HCMSysEntry
    {
        // The container's fields; null for the handle to the runtime itself.
        internal string[] Container;
        internal bool Entry;
    }

    public class CmBoxInfo
    {
        public uint BoxMask;
        public uint SerialNumber;
    }

    public class CmTime
    {
        public uint SecondsSince01_01_2000;
    }

    public class CmActLicenseInfo
    {
        public string ProductIdMajor;
        public uint ProductIdMinor;
    }

    public class CmBoxEntry
    {
        public CmTime ActivationTime = new CmTime();
        public CmTime ExpirationTime = new CmTime();
    }

    public class CmBoxTime
    {
        public CmTime BoxTime = new CmTime();
    }

    public class Api
    {
        private string lastError = "";

        public HCMSysEntry CmAccess2(CmAccessOption option, CmAccess2 access)
        {
            if ((access.Ctrl & CmAccess.Option.Subsystem) != 0)
            {
                return new HCMSysEntry();
            }
            string[][] containers = ReadContainers();
            if (containers == null)
            {
                return null;
            }
            string[] container = containers.FirstOrDefault(c => uint.Parse(c[0]) == access.BoxMask && uint.Parse(c[1]) == access.SerialNumber);
            bool entry = (access.FirmCode != 0) || (access.ProductCode != 0);
            if (container == null)
            {
                lastError = "No CmContainer " + access.BoxMask + "-" + access.SerialNumber;
                return null;
            }
            if (entry && !container.Skip(4).Contains(access.FirmCode + ":" + access.ProductCode))
            {
                lastError = "No entry " + access.FirmCode + ":" + access.ProductCode + " in CmContainer " + access.BoxMask + "-" + access.SerialNumber;
                return null;
            }
            return new HCMSysEntry { Container = container, Entry = entry };
        }

        public CmBoxInfo[] CmGetBoxes(HCMSysEntry hsys, CmGetBoxesOption option)
        {
            string[][] containers = ReadContainers();
            if (containers == null)
            {
                return null;
            }
            return containers.Where(c => (option == CmGetBoxesOption.AllPorts) || (c[2] != "-"))
                .Select(c => new CmBoxInfo { BoxMask = uint.Parse(c[0]), SerialNumber = uint.Parse(c[1]) }).ToArray();
        }

        public object CmGetInfo(HCMSysEntry h, CmGetInfoOption option)
        {
            switch (option)
            {
                case CmGetInfoOption.ActLicenseInfo:
                    if ((h.Container == null) || (h.Container[2] == "-"))
                    {
                        return null;
                    }
                    return new CmActLicenseInfo { ProductIdMajor = h.Container[2], ProductIdMinor = uint.Parse(h.Container[3]) };
                case CmGetInfoOption.EntryInfo:
                    // The licence server always refuses: activation and expiration time stay 0.
                    return h.Entry ? new CmBoxEntry() : null;
                default:
                    CmBoxTime boxTime = new CmBoxTime();
                    // This stub takes the host's UTC clock and ignores the handle, whereas the
                    // real runtime reports the clock of the container the handle addresses.
                    boxTime.BoxTime.SecondsSince01_01_2000 = (uint)(DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    return boxTime;
            }
        }

        public bool CmGetRemoteContext(HCMSysEntry hbx, string file, uint flags, uint[] firmCodes)
        {
            string[] c = hbx.Container;
            // This stub writes a readable text summary and ignores flags, whereas the real runtime
            // writes its own remote context file format.
            return Try(() => File.WriteAllText(file, "CodeMeter remote context (stand-in)\nCmContainer: " + c[0] + "-" + c[1]
                + "\nProduct ID: " + c[2] + " " + c[3] + "\nFirm codes: " + string.Join(" ", firmCodes) + "\n"));
        }

        public bool CmActLicenseControl(HCMSysEntry hsys, CmActLicenseControlOption option, byte[] template)
        {
            return Try(() => File.AppendAllText(Environment.GetEnvironmentVariable("CODEMETER_CONTAINERS"), "\n" + Encoding.UTF8.GetString(template)));
        }

        public string CmGetLastErrorText()
        {
            return lastError;
        }

        public bool CmRelease(HCMSysEntry h)
        {
            return true;
        }

        private string[][] ReadContainers()
        {
            string[][] containers = null;
            if (!Try(() => containers = File.ReadAllLines(Environment.GetEnvironmentVariable("CODEMETER_CONTAINERS"))
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(c => c.Length > 0).ToArray()))
            {
                lastError = "CODEMETER_CONTAINERS: " + lastError;
            }
            return containers;
        }

        private bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return false;
            }
        }
    }
}
