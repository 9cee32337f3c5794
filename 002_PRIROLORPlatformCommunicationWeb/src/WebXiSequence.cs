/*
 * Turns one sequence node of a WebXi device description into a sequence description. It reads each
 * known child node and fills the matching descriptor group only when that child parses. Every read
 * goes through the untyped GetNodeValue, which maps a node to a requested type and returns null
 * when the node is absent or has a format error. The generic overloads turn that null into an isOk
 * flag and a default value. Sequences created from a type name are instead built as
 * WebXiSequence<T> by reflection. Once sequences sit in a table collection, SetSuperSequence turns
 * a stored parent id into a link.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiSequence : SequenceDescription, IEqualityComparer<WebXiSequence>
    {
        /// <summary>
        /// Id of the parent sequence that is still to be resolved. A negative value means there is
        /// nothing to resolve, and SetSuperSequence sets it back to -1 once the link is made.
        /// </summary>
        private int m_superSequenceId = -1;

        public WebXiSequence(WebXiTable table, FunctionType functionType, string sequenceName, Type dataType, int sequenceId)
            : base(table, functionType, sequenceName, dataType, sequenceId)
        {
            // Each new sequence gets a fresh random UniqueId, which Create replaces when the node
            // supplies a parseable one.
            UniqueId = Guid.NewGuid();
        }

        /// <summary>
        /// Returns null when the node has no children or its DataType is missing or unknown.
        /// Otherwise each optional child is applied only if it parses, so missing children leave
        /// the base defaults in place. OverflowException or InvalidCastException from a conversion
        /// is not caught here and reaches the caller.
        /// </summary>
        public static WebXiSequence Create(IWebXiNode sequenceNode, Guid clockId, Guid deviceId, string applicationName, int sequenceId)
        {
            var children = sequenceNode?.Children;
            if (children == null) return null;

            bool isOk;
            // FunctionType.None is used whenever the FunctionType child is absent or names no
            // known enum value.
            var functionType = GetNodeValue<FunctionType>(children["FunctionType"], out isOk);
            if (!isOk) functionType = FunctionType.None;

            // The type name goes through StringToType, and an unknown name comes back as null
            // rather than an exception because GetNodeValue catches the FormatException.
            var dataType = GetNodeValue<Type>(children["DataType"]);
            if (dataType == null)
            {
                // Cannot figure out datatype, therefore we cannot create a proper sequence.
                return null;
            }

            string sequenceName = GetNodeValueString(children[Key.Name]);
            // Built with the base constructor rather than the reflective Create, so sequences read
            // from a device are plain WebXiSequence objects and have no table until
            // WebXiTable.AddSequence sets one.
            var sequence = new WebXiSequence(null, functionType, sequenceName, dataType, sequenceId) { SequenceNode = sequenceNode, DeviceId = deviceId, ApplicationName = applicationName};

            // Without the isOk flag, an absent or unreadable TableId becomes 0, so such sequences
            // are grouped into table 0.
            sequence.TableId = GetNodeValue<int>(children["TableId"]);

            var periodTime = GetNodeValue<UInt64>(children["PeriodTime"], out isOk);
            if (isOk) sequence.PeriodTime = periodTime;

            var uniqueId = GetNodeValue<string>(children["UniqueId"]);
            if (!string.IsNullOrWhiteSpace(uniqueId))
            {
                Guid guid;
                // A value that is not a valid GUID string is ignored, and the random id from the
                // constructor stays.
                if (Guid.TryParse(uniqueId, out guid))
                {
                    sequence.UniqueId = guid;
                }
            }

            // if there is a node called Local Name, and no node called Description, use that for the description.

            var localDescription = GetNodeValueString(children["Description"]);
            // Description takes priority over LocalName; a Description that is only whitespace
            // also falls back to LocalName.
            if (string.IsNullOrWhiteSpace(localDescription)) localDescription = GetNodeValueString(children["LocalName"]);

            if (!string.IsNullOrWhiteSpace(localDescription)) sequence.General.Description = localDescription;

            // General
            var isPrimaryData = GetNodeValue<bool>(children["IsPrimaryData"], out isOk);
            if (isOk) sequence.General.IsPrimaryData = isPrimaryData;
            var canBeTag = GetNodeValue<bool>(children["CanBeTag"], out isOk);
            if (isOk) sequence.General.CanBeTag = canBeTag;

            // Interpretation
            var scale = GetNodeValue<float>(children["Scale"], out isOk);
            if (isOk) sequence.Interpretation.Scale = scale;
            var offset = GetNodeValue<float>(children["Offset"], out isOk);
            if (isOk) sequence.Interpretation.Offset = offset;

            var unit = GetNodeValueString(children["Unit"]);
            var physicalQuantity = GetNodeValueString(children["PhysicalQuantity"]);
            // A Unit is built only when Unit has text. A PhysicalQuantity without a Unit is
            // dropped, and an absent PhysicalQuantity is passed as an empty string.
            if (!string.IsNullOrWhiteSpace(unit)) sequence.Interpretation.Unit = new Unit(unit, physicalQuantity);

            var isPower = GetNodeValue<bool>(children["IsPower"], out isOk);
            if (isOk) sequence.Interpretation.IsPower = isPower;
            var dataFormat = GetNodeValue<DataFormat>(children["DataFormat"], out isOk);
            if (isOk) sequence.Interpretation.DataFormat = dataFormat;

            // Quality
            var qualityTotal = GetNodeValue<DataValidity>(children["QualityTotal"], out isOk);
            if (isOk) {
                // Optional descriptor groups are created on first use and are passed a null type,
                // unlike DataAxis, which takes the axis value type.
                if (sequence.Quality == null) sequence.AddDescriptorGroup("Quality", null);
                sequence.Quality.Total = qualityTotal;
            }
            var qualityId = GetNodeValue<int>(children["QualityId"], out isOk);
            if (isOk) sequence.QualityId = qualityId;

            // DataAxis
            var dataAxisType = GetNodeValue<DataAxisType>(children["DataAxisType"], out isOk);
            if (isOk) {
                // data axis type was ok, now parse dataaxis types

                // Type might not be specified.
                var dataAxisDataType = GetNodeValue<Type>(children["DataAxisDataType"]);
                // The axis value type also decides how InitialValue, LinearDelta and
                // LogarithmicFactor are parsed below; with no DataAxisDataType node they are read
                // as double.
                if (dataAxisDataType == null) dataAxisDataType = typeof(double); // default;

                // The DataAxis group exists only when DataAxisType parses, so a sequence without
                // that child has no data axis descriptor.
                sequence.AddDescriptorGroup("DataAxis", dataAxisDataType);
                sequence.DataAxis.Type = dataAxisType;

                var dataAxisLength = GetNodeValue<int>(children["DataAxisLength"], out isOk);
                if (!isOk)
                {
                    // Try get vectorlength
                    dataAxisLength = GetNodeValue<int>(children["VectorLength"], out isOk);
                }
                // If neither DataAxisLength nor VectorLength parses, Length keeps its base
                // default.
                if (isOk) sequence.DataAxis.Length = dataAxisLength;

                var dataAxisPhysicalQuantity = GetNodeValueString(children["DataAxisPhysicalQuantity"]);
                var dataAxisUnit = GetNodeValueString(children["DataAxisUnit"]);

                if (!string.IsNullOrWhiteSpace(dataAxisUnit)) sequence.DataAxis.Unit = new Unit(dataAxisUnit, dataAxisPhysicalQuantity);

                // GetNodeValue with a Type picks the Convert call for that type; for example, a
                // node value of 10 read with an axis type of float gives a boxed 10f.
                var dataAxisInitialValue = GetNodeValue(children["DataAxisInitialValue"], dataAxisDataType);
                if (dataAxisInitialValue != null) sequence.DataAxis.InitialValue = dataAxisInitialValue;

                // Only the parameters that belong to the axis type are read; for other axis types
                // none of these children are looked at.
                if (dataAxisType == DataAxisType.Linear)
                {
                    var dataAxisLinearDelta = GetNodeValue(children["DataAxisLinearDelta"], dataAxisDataType);
                    if (dataAxisLinearDelta != null) sequence.DataAxis.LinearDelta = dataAxisLinearDelta;
                }
                else if (dataAxisType == DataAxisType.Logarithmic)
                {
                    var dataAxisLogarithmicFactor = GetNodeValue(children["DataAxisLogarithmicFactor"], dataAxisDataType);
                    if (dataAxisLogarithmicFactor != null) sequence.DataAxis.LogarithmicFactor = dataAxisLogarithmicFactor;
                }
                else if (dataAxisType == DataAxisType.Cpb)
                {
                    // The Cpb parameters are always read as int, whatever the axis data type is.
                    var dataAxisCpbBaseSystem = GetNodeValue<int>(children["DataAxisCpbBaseSystem"], out isOk);
                    if (isOk) sequence.DataAxis.CpbBaseSystem = dataAxisCpbBaseSystem;
                    var dataAxisCpbFirstBand = GetNodeValue<int>(children["DataAxisCpbFirstBand"], out isOk);
                    if (isOk) sequence.DataAxis.CpbFirstBand = dataAxisCpbFirstBand;
                    var dataAxisCpbNumberFractions = GetNodeValue<int>(children["DataAxisCpbNumberFractions"], out isOk);
                    if (isOk) sequence.DataAxis.CpbNumberFractions = dataAxisCpbNumberFractions;
                }
            }

            // IndexMapping
            var indexMappingType = GetNodeValue<IndexMappingType>(children["IndexMappingType"], out isOk);
            if (!isOk) {
                indexMappingType = IndexMappingType.Linear; // default value if not specified.
            }
            // IndexMapping.Type is always set, so every sequence built from a node has an index
            // mapping type even when the node lacks one.
            sequence.IndexMapping.Type = indexMappingType;

            // The delta and the factor are parsed with the sequence's own data type, not with the
            // axis type.
            var indexMappingLinearDelta = GetNodeValue(children["IndexMappingLinearDelta"], dataType);

            // When no delta is given for a Linear mapping, PeriodTime is used; it may
            // itself be null, and then no delta is set.
            if (indexMappingLinearDelta == null && indexMappingType == IndexMappingType.Linear)
            {
                // Here the boxed value is a ulong whatever dataType is; for example, a PeriodTime
                // child of 1000 gives a delta of 1000UL.
                indexMappingLinearDelta = sequence.PeriodTime;
            }

            if (indexMappingLinearDelta != null) sequence.IndexMapping.LinearDelta = indexMappingLinearDelta;

            var indexMappingLogarithmicFactor = GetNodeValue(children["IndexMappingLogarithmicFactor"], dataType);

            // Unlike the delta, the logarithmic factor has no fallback, and it is set for any
            // mapping type when present.
            if (indexMappingLogarithmicFactor != null) sequence.IndexMapping.LogarithmicFactor = indexMappingLogarithmicFactor;

            // Time weighting
            var noiseBandwidth = GetNodeValue<float>(children["TimeWeightingNoiseBandwidth"], out isOk);
            if (isOk)
            {
                if (sequence.TimeWeighting == null) sequence.AddDescriptorGroup("TimeWeighting", null);
                sequence.TimeWeighting.NoiseBandwidth = noiseBandwidth;
            }

            // Averaging
            var averagingMode = GetNodeValue<AveragingMode>(children["AveragingMode"], out isOk);
            if (isOk)
            {
                // The mode and the hold mode share one Averaging group, which is created by
                // whichever of the two parses first.
                if (sequence.Averaging == null) sequence.AddDescriptorGroup("Averaging", null);
                sequence.Averaging.AveragingMode = averagingMode;
            }

            var holdMode = GetNodeValue<HoldMode>(children["AveragingHoldMode"], out isOk);
            if (isOk)
            {
                if (sequence.Averaging == null) sequence.AddDescriptorGroup("Averaging", null);
                // The group created above for AveragingMode is reused, not replaced.
                sequence.Averaging.HoldMode = holdMode;
            }

            // Acoustical weighting
            var acousticalWeighting = GetNodeValue<AcousticalWeightingType>(children["AcousticalWeighting"], out isOk);
            if (isOk)
            {
                if (sequence.AcousticalWeighting == null) sequence.AddDescriptorGroup("AcousticalWeighting", null);
                sequence.AcousticalWeighting.AcousticalWeighting = acousticalWeighting;
            }

            // Channel Information.
            var channelId = GetNodeValue<int>(children["ChannelId"], out isOk);
            // The signal name is built only when ChannelId parses; a ChannelType without a
            // ChannelId is ignored.
            if (isOk)
            {
                if (sequence.ChannelInformation == null) sequence.AddDescriptorGroup("ChannelInformation", null);

                var channelType = GetNodeValue<string>(children["ChannelType"], out isOk);
                if (!isOk || string.IsNullOrWhiteSpace(channelType))
                {
                    channelType = "Channel";
                }

                // The dot in the represents a SubChannel and should therefore in the signalname not be part of the channelType.
                string strippedChannelType = channelType.Replace(".", "_");

                // For example, ChannelType "Input.Sub" with ChannelId 3 gives "Input_Sub.3", and
                // with no usable ChannelType it gives "Channel.3".
                sequence.ChannelInformation.SignalName = strippedChannelType + "." + channelId;
            }

            var refChannelId = GetNodeValue<int>(children["RefChannelId"], out isOk);
            if (isOk)
            {
                if (sequence.ReferenceChannelInformation == null) sequence.AddDescriptorGroup("ReferenceChannelInformation", null);

                var refChannelType = GetNodeValue<string>(children["RefChannelType"], out isOk);
                if (!isOk || string.IsNullOrWhiteSpace(refChannelType))
                {
                    refChannelType = "Channel";
                }

                // The dot in the represents a SubChannel and should therefore in the signalname not be part of the channelType.
                var strippedRefChannelType = refChannelType.Replace(".", "_");

                // Uses the same naming as the channel above; for example, RefChannelType "Ref.A"
                // with RefChannelId 2 gives "Ref_A.2".
                sequence.ReferenceChannelInformation.SignalName = strippedRefChannelType + "." + refChannelId;
            }

            return sequence;
        }

        public static WebXiSequence Create(FunctionType functionType, string sequenceName, Type dataType, int sequenceId = -1)
        {
            // Passes a null table, so the sequence belongs to no table until it is added to one.
            return Create(null, functionType, sequenceName, dataType, sequenceId);

        }

        internal static WebXiSequence Create(WebXiTable table, FunctionType functionType, string sequenceName, Type dataType, int sequenceId = -1)
        {
            // This is a bit ugly, but here we create a generic class of WebXiSequence<T> with the type of T based on the value of dataType

            var genericType = typeof(WebXiSequence<>);
            // MakeGenericType checks the struct constraint of WebXiSequence<T>, so a reference
            // type such as string makes it throw ArgumentException.
            var combinedType = genericType.MakeGenericType(dataType); // WebXiSequence<T>

            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

            // NonPublic is needed because the constructor that takes a table is internal, and the
            // argument array must match its parameter order exactly.
            return Activator.CreateInstance(combinedType, flags, null, new object[] { table, functionType, sequenceName, sequenceId }, null) as WebXiSequence;
        }

        /// <summary>
        /// Null when no table is set yet or the base table is not a WebXiTable.
        /// </summary>
        public WebXiTable Table => base.Table as WebXiTable;

        /// <summary>
        /// Called by WebXiTable.AddSequence so that the sequence points back to the table that
        /// holds it.
        /// </summary>
        internal void SetTable(WebXiTable table)
        {
            base.Table = table;
        }

        internal void SetId(int id)
        {
            base.Id = id;
        }

        /// <summary>
        /// Null unless the node had a parseable PeriodTime; Create also uses it as the fallback
        /// delta for a Linear index mapping.
        /// </summary>
        public ulong? PeriodTime { get; internal set; }

        public Guid DeviceId { get; internal set; }

        /// <summary>
        /// Gets the UniqueId, guid. This Id is unique across devices and applications, whereas the id of a sequence
        /// is only unique within an application.
        /// </summary>
        public Guid UniqueId { get; internal set; }

        public string ApplicationName { get; internal set; }

        /// <summary>
        /// Gets the identity of the collection table holding this sequence
        /// </summary>
        public int TableId { get; private set; }

        /// <summary>
        /// Gets the id of the quality sequence - i.e. the identity of the sequence containing the quality of this sequence.
        /// 
        /// This is only relevant for sequences of kind <see cref="PRIROLOR.Platform.Data.Peltavel.FunctionType.Function"/> and changes to indicate
        /// that the quality of this sequence is found in another sequence altogether.
        /// </summary>
        public int? QualityId { get; private set; }

        /// <summary>
        /// The node the sequence was read from; it is null for sequences made from a type name.
        /// </summary>
        public IWebXiNode SequenceNode { get; private set; }

        /// <summary>
        /// The collection of subsequences to this sequence in the device. This is primarily relevant for <see cref="FunctionType.PowerSpectrum"/> sequences
        /// that contain one or more cross spectrum sequences.
        /// </summary>
        public IReadOnlyList<WebXiSequence> SubSequences => GetSubSequences().Cast<WebXiSequence>().ToList();

        /// <summary>
        /// Hides the base property with a typed view, and reading gives null when the base super
        /// sequence is not a WebXiSequence.
        /// </summary>
        public new WebXiSequence SuperSequence
        {
            get
            {
                return base.SuperSequence as WebXiSequence;
            }
            set
            {
                base.SuperSequence = value;
            }
        }

        /// <summary>
        /// Resolves the stored parent id against the whole table collection, so the parent may sit
        /// in another table, and the parent must already be added before this is called. Throws
        /// InvalidOperationException when no sequence has that id, and the id stays stored.
        /// </summary>
        internal void SetSuperSequence()
        {
            if (SuperSequence != null) return;
            if (m_superSequenceId < 0) return;

            var sequence = Table.TableCollection.GetSequence(m_superSequenceId);
            if (sequence == null) throw new InvalidOperationException(string.Format("SuperSequence Id '{0}' is not valid because no other sequence was found with this Id", m_superSequenceId));

            SuperSequence = (WebXiSequence)sequence;
            // Reset so that any later call returns at the first check.
            m_superSequenceId = -1;
        }

        private static Type StringToType(string dataTypeString)
        {
            // Matching ignores case. Several spellings map to the same type, for example "int8"
            // and "sbyte", and any unknown name throws FormatException, so the node reads as null.
            switch (dataTypeString.ToLowerInvariant())
            {
                case "int8":
                    return typeof(sbyte);
                case "sbyte":
                    return typeof(sbyte);
                case "uint8":
                    return typeof(byte);
                case "byte":
                    return typeof(byte);
                case Key.Int16:
                    return typeof(Int16);
                case "uint16":
                    return typeof(UInt16);
                case Key.Int32:
                    return typeof(Int32);
                case "uint32":
                    return typeof(UInt32);
                case "int":
                    return typeof(int);
                case Key.Int64:
                    return typeof(Int64);
                case "uint64":
                    return typeof(UInt64);
                case "float32":
                case "float":
                    return typeof(float);
                case "float64":
                case "double":
                    return typeof(double);
                case "complex32":
                    return typeof(ComplexSingle);
                case Key.Complex64:
                    return typeof(Complex);
                case Key.String:
                    return typeof(string);
                case "boolean":
                    return typeof(bool);
                case Key.BKTimeSpan:
                    return typeof(BKTimeSpan);
                default:
                    throw new FormatException("Datatype '" + dataTypeString + "' is not supported");
            }
        }

        /// <summary>
        /// The match is case-insensitive, and only "true" gives true; null, "1" or "yes" all give
        /// false.
        /// </summary>
        internal static bool StringToBoolean(string str)
        {
            if (str == null) return false;
            str = str.ToLowerInvariant();
            if (str == "true") return true;
            return false;
        }

        /// <summary>
        /// Returns an empty string for a null node, a null value or a value that is not a string,
        /// so callers only need IsNullOrWhiteSpace.
        /// </summary>
        private static string GetNodeValueString(IWebXiNode node)
        {
            var str = node?.Value as string;
            if (str == null) return "";

            return str;
        }

        /// <summary>
        /// Returns null when the node is null, when a FormatException occurs (logged through
        /// Trace), or when enum text matches no value. Other exceptions, such as OverflowException,
        /// InvalidCastException and NotSupportedException, pass to the caller.
        /// </summary>
        private static object GetNodeValue(IWebXiNode node, Type type)
        {
            if (node == null) return null;

            try
            {

                if (type == typeof(Type))
                {
                    return StringToType(node.Value as string);
                }
                if (type == typeof(sbyte))
                {
                    // Convert on a null value returns zero, so a node that exists with no value
                    // reads as 0 and counts as parsed.
                    return Convert.ToSByte(node.Value);
                }
                if (type == typeof(byte))
                {
                    return Convert.ToByte(node.Value);
                }
                if (type == typeof(short))
                {
                    return Convert.ToInt16(node.Value);
                }
                if (type == typeof(ushort))
                {
                    return Convert.ToUInt16(node.Value);
                }
                if (type == typeof(int))
                {
                    return Convert.ToInt32(node.Value);
                }
                if (type == typeof(uint))
                {
                    return Convert.ToUInt32(node.Value);
                }
                if (type == typeof(long))
                {
                    return Convert.ToInt64(node.Value);
                }
                if (type == typeof(ulong))
                {
                    return Convert.ToUInt64(node.Value);
                }
                if (type == typeof(float))
                {
                    return Convert.ToSingle(node.Value);
                }
                if (type == typeof(double))
                {
                    return Convert.ToDouble(node.Value);
                }
                if (type == typeof(Complex))
                {
                    // This is thrown rather than returned as null, and it is not caught below, so
                    // a request for Complex stops the caller.
                    throw new NotSupportedException("Parsing complex values is not supported");
                }
                if (type == typeof(string) || type == typeof(string))
                {
                    return node.Value as string;
                }
                if (type == typeof(bool))
                {
                    // Convert.ToBoolean accepts "true" or "false" text in any case; other text
                    // throws FormatException and reads as null.
                    return Convert.ToBoolean(node.Value);
                }
                if (type == typeof(BKTimeSpan))
                {
                    // The value is unboxed directly, so it must be a boxed Int64, and any other
                    // boxed type throws InvalidCastException.
                    return new BKTimeSpan((Int64)node.Value);
                }
                if (type.IsEnum)
                {
                    var valueString = node.Value as string;
                    if (valueString == null) return null;

                    try
                    {
                        // ignoreCase is true, so "linear" matches Linear; Enum.Parse also accepts
                        // a numeric string such as "1".
                        return Enum.Parse(type, valueString, true);
                    }
                    catch (ArgumentException)
                    {
                        // Value string did not match any enum value, just exit.
                        // This may happen if an incompatible version is used, and the expected enum value doesn't exist. 
                        // This way we can safely ignore it. 
                    }
                }
                else
                {
                    // Any type that is not listed and is not an enum is rejected with
                    // NotSupportedException, which is not caught here.
                    throw new NotSupportedException("Don't know how to parse type " + type.ToString());
                }
            }
            catch (FormatException e)
            {
                Trace.WriteLine("Could not parse '" + node.Name + "'s value: Conversion error: " + e.Message);
                return null;
            }
            // Reached only after enum text failed to match any value.
            return null;

        }

        /// <summary>
        /// A null from the untyped read becomes isOk false and default(T), so for value types a
        /// false isOk is the only way to tell a missing node from a real 0 or false.
        /// </summary>
        private static T GetNodeValue<T>(IWebXiNode node, out bool isOk)
        {
            object val = GetNodeValue(node, typeof(T));
            if (val != null)
            {
                isOk = true;
                return (T)val;
            }

            isOk = false;
            return default(T);
        }

        private static T GetNodeValue<T>(IWebXiNode node)
        {
            bool isOk;
            return GetNodeValue<T>(node, out isOk);
        }

        #region EqualityComparer

        /// <summary>
        /// Two sequences are equal when both Id and DeviceId match; UniqueId, ApplicationName and
        /// TableId are not compared.
        /// </summary>
        public bool Equals(WebXiSequence x, WebXiSequence y)
        {
            if (x.Id == y.Id && x.DeviceId == y.DeviceId)
                return true;
            return false;
        }

        public int GetHashCode(WebXiSequence obj)
        {
            return obj.GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// Helper class representing one collection sequence from a device's description.
    /// </summary>
    public class WebXiSequence<T> : WebXiSequence
        where T : struct
    {
        /// <summary>
        /// Public constructor for a sequence that starts with no table.
        /// </summary>
        public WebXiSequence(FunctionType functionType, string sequenceName, int sequenceId)
            : this(null, functionType, sequenceName, sequenceId)
        {
        }

        internal WebXiSequence(WebXiTable table, FunctionType functionType, string sequenceName, int sequenceId)
            : base(table, functionType, sequenceName, typeof(T), sequenceId)
        {
        }

        /// <summary>
        /// Always reports T, whatever the base class stored.
        /// </summary>
        public override Type DataType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Null when the base index mapping group is not the generic group for T.
        /// </summary>
        public new IndexMappingDescriptorGroup<T> IndexMapping => base.IndexMapping as IndexMappingDescriptorGroup<T>;
    }
}
