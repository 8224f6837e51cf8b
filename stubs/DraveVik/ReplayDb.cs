// Stand-in for the maker's IVD.ReplayDb and VD.ReplayDb (not to be had): the reader of the replay
// database that the device system records, with only the members that MainViewModel calls.
// The real format is the maker's and unknown; this stand-in reads an XML file of its own:
//
// <replay machineType="GMV 5" loaded="2024-05-01T08:00:00" lastUpdated="2024-05-01T09:00:00">
//   <device customId="1" name="IDU 1">
//     <var set="Bit|Byte|Decimal|Double|EnumByte|Int16|Int32" customId="65536" order="1" name="Fan" attr="">
//       <enum key="1" value="On"/>                    (EnumByte variables only)
//       <pv time="2024-05-01T08:00:10" value="1"/>    (no value attribute: the value is null)
//     </var>
//   </device>
// </replay>
//
// Times are ISO 8601 and values use the invariant culture; bits are true or false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using IVD.Common;
using IVD.ReplayDb;

namespace IVD.Common
{
    public class TimeFragment
    {
        public TimeFragment(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
    }
}

namespace IVD.ReplayDb
{
    public interface ISystemReplayDb
    {
        DateTime LoadedTime { get; }
        DateTime LastUpdatedTime { get; }
        string MachineType { get; }
        IEnumerable<IDeviceDb> DeviceDbs { get; }
    }

    public interface IDeviceDb
    {
        int CustomID { get; }
        string Name { get; }
        IDeviceVarSetDb DeviceVarSetDb { get; }
    }

    public interface IDeviceVarSetDb
    {
        IBitVarDbSet BitVarDbSet { get; }
        IAnalogVarDbSet<byte> ByteVarDbSet { get; }
        IAnalogVarDbSet<decimal> DecimalVarDbSet { get; }
        IAnalogVarDbSet<double> DoubleVarDbSet { get; }
        IEnumVarDbSet<byte> EnumByteVarDbSet { get; }
        IAnalogVarDbSet<short> Int16VarDbSet { get; }
        IAnalogVarDbSet<int> Int32VarDbSet { get; }
    }

    public interface IBitVarDbSet
    {
        IEnumerable<IBitVarDb> BitVarDbs { get; }
    }

    public interface IAnalogVarDbSet<T> where T : struct
    {
        IEnumerable<IVarDb<T>> AnalogVarDbs { get; }
    }

    public interface IEnumVarDbSet<T> where T : struct
    {
        IEnumerable<IEnumVarDb<T>> EnumVarDbs { get; }
    }

    public interface IVarDb<T> where T : struct
    {
        int Order { get; }
        int CustomID { get; }
        string Name { get; }
        string Attr { get; }

        /// <summary>
        /// Calls back each value point from startTime to endTime, in time order.
        /// </summary>
        void GetCurPvsByTime(DateTime startTime, DateTime endTime, Action<PvWithTime<T>> callback);
    }

    public interface IBitVarDb : IVarDb<bool>
    {
    }

    public interface IEnumVarDb<T> : IVarDb<T> where T : struct
    {
        IEnumerable<EnumInfo<T>> EnumInfos { get; }
    }

    public class PvWithTime<T> where T : struct
    {
        public DateTime Time { get; set; }
        public T? Value { get; set; }
    }

    public class EnumInfo<T> where T : struct
    {
        public T EnumKey { get; set; }
        public string EnumValue { get; set; }
    }
}

namespace VD.ReplayDb
{
    public class SystemReplayDbManager
    {
        private SystemReplayDb _systemDb;

        /// <summary>
        /// Reads the devices and variables of a replay file; null for a file that can't be read.
        /// </summary>
        public ISystemReplayDb CreateSystemDbByFile(string fileName, Action<double> progress)
        {
            try
            {
                _systemDb = new SystemReplayDb(XDocument.Load(fileName).Root);
            }
            catch (Exception)
            {
                _systemDb = null;
            }
            progress(1);
            return _systemDb;
        }

        /// <summary>
        /// Loads the value points inside the fragment of the file read last.
        /// </summary>
        public void LoadPageData(TimeFragment fragment, Action<double> progress)
        {
            List<ILoadable> vars = _systemDb.Devices.SelectMany(device => device.Vars).ToList();
            for (int i = 0; i < vars.Count; i++)
            {
                vars[i].Load(fragment);
                progress((i + 1) / (double)vars.Count);
            }
        }
    }

    internal interface ILoadable
    {
        void Load(TimeFragment fragment);
    }

    internal class SystemReplayDb : ISystemReplayDb
    {
        public SystemReplayDb(XElement root)
        {
            MachineType = (string)root.Attribute("machineType");
            LoadedTime = (DateTime)root.Attribute("loaded");
            LastUpdatedTime = (DateTime)root.Attribute("lastUpdated");
            Devices = root.Elements("device").Select(device => new DeviceDb(device)).ToList();
        }

        public DateTime LoadedTime { get; private set; }
        public DateTime LastUpdatedTime { get; private set; }
        public string MachineType { get; private set; }
        public List<DeviceDb> Devices { get; private set; }

        public IEnumerable<IDeviceDb> DeviceDbs
        {
            get { return Devices; }
        }
    }

    internal class DeviceDb : IDeviceDb, IDeviceVarSetDb
    {
        private readonly BitVarDbSet _bits;
        private readonly VarDbSet<byte> _bytes;
        private readonly VarDbSet<decimal> _decimals;
        private readonly VarDbSet<double> _doubles;
        private readonly VarDbSet<byte> _enumBytes;
        private readonly VarDbSet<short> _int16s;
        private readonly VarDbSet<int> _int32s;

        public DeviceDb(XElement device)
        {
            CustomID = (int)device.Attribute("customId");
            Name = (string)device.Attribute("name");
            _bits = new BitVarDbSet(device);
            _bytes = new VarDbSet<byte>(device, "Byte");
            _decimals = new VarDbSet<decimal>(device, "Decimal");
            _doubles = new VarDbSet<double>(device, "Double");
            _enumBytes = new VarDbSet<byte>(device, "EnumByte");
            _int16s = new VarDbSet<short>(device, "Int16");
            _int32s = new VarDbSet<int>(device, "Int32");
            Vars = new IEnumerable<ILoadable>[] { _bits.Vars, _bytes.Vars, _decimals.Vars, _doubles.Vars, _enumBytes.Vars, _int16s.Vars, _int32s.Vars }
                .SelectMany(vars => vars).ToList();
        }

        public int CustomID { get; private set; }
        public string Name { get; private set; }
        public List<ILoadable> Vars { get; private set; }

        public IDeviceVarSetDb DeviceVarSetDb
        {
            get { return this; }
        }

        public IBitVarDbSet BitVarDbSet { get { return _bits; } }
        public IAnalogVarDbSet<byte> ByteVarDbSet { get { return _bytes; } }
        public IAnalogVarDbSet<decimal> DecimalVarDbSet { get { return _decimals; } }
        public IAnalogVarDbSet<double> DoubleVarDbSet { get { return _doubles; } }
        public IEnumVarDbSet<byte> EnumByteVarDbSet { get { return _enumBytes; } }
        public IAnalogVarDbSet<short> Int16VarDbSet { get { return _int16s; } }
        public IAnalogVarDbSet<int> Int32VarDbSet { get { return _int32s; } }
    }

    internal class BitVarDbSet : IBitVarDbSet
    {
        public BitVarDbSet(XElement device)
        {
            Vars = VarDbSet<bool>.Elements(device, "Bit").Select(var => new BitVarDb(var)).ToList();
        }

        public List<BitVarDb> Vars { get; private set; }

        public IEnumerable<IBitVarDb> BitVarDbs
        {
            get { return Vars; }
        }
    }

    internal class VarDbSet<T> : IAnalogVarDbSet<T>, IEnumVarDbSet<T> where T : struct
    {
        public VarDbSet(XElement device, string set)
        {
            Vars = Elements(device, set).Select(var => new VarDb<T>(var)).ToList();
        }

        public static IEnumerable<XElement> Elements(XElement device, string set)
        {
            return device.Elements("var").Where(var => (string)var.Attribute("set") == set);
        }

        public List<VarDb<T>> Vars { get; private set; }

        public IEnumerable<IVarDb<T>> AnalogVarDbs
        {
            get { return Vars; }
        }

        public IEnumerable<IEnumVarDb<T>> EnumVarDbs
        {
            get { return Vars; }
        }
    }

    internal class BitVarDb : VarDb<bool>, IBitVarDb
    {
        public BitVarDb(XElement var) : base(var)
        {
        }
    }

    internal class VarDb<T> : IEnumVarDb<T>, ILoadable where T : struct
    {
        private readonly XElement _var;
        private List<PvWithTime<T>> _pvs = new List<PvWithTime<T>>();

        public VarDb(XElement var)
        {
            _var = var;
            Order = (int)var.Attribute("order");
            CustomID = (int)var.Attribute("customId");
            Name = (string)var.Attribute("name");
            Attr = (string)var.Attribute("attr") ?? "";
            EnumInfos = var.Elements("enum").Select(info => new EnumInfo<T> { EnumKey = Parse((string)info.Attribute("key")).Value, EnumValue = (string)info.Attribute("value") }).ToList();
        }

        public int Order { get; private set; }
        public int CustomID { get; private set; }
        public string Name { get; private set; }
        public string Attr { get; private set; }
        public IEnumerable<EnumInfo<T>> EnumInfos { get; private set; }

        private static T? Parse(string value)
        {
            if (value == null)
            {
                return null;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Load(TimeFragment fragment)
        {
            _pvs = _var.Elements("pv")
                .Select(pv => new PvWithTime<T> { Time = (DateTime)pv.Attribute("time"), Value = Parse((string)pv.Attribute("value")) })
                .Where(pv => pv.Time >= fragment.StartTime && pv.Time <= fragment.EndTime)
                .OrderBy(pv => pv.Time)
                .ToList();
        }

        public void GetCurPvsByTime(DateTime startTime, DateTime endTime, Action<PvWithTime<T>> callback)
        {
            foreach (PvWithTime<T> pv in _pvs.Where(pv => pv.Time >= startTime && pv.Time <= endTime))
            {
                callback(pv);
            }
        }
    }
}
