/*
 * Cuts a time span out of recorded fast logging data and writes it to new storage files, and
 * handles the post-processing and statistics settings that go with them. Both generators first set
 * the destination's file version and application name. They then call getOverloads, build the
 * destination's sequences with MakeSequences and save the header. After that they load data
 * through the measurement storage service in windows of up to 10000 samples and write each window
 * out. Quality deviations are copied in the first window only, and cancellation is checked after
 * every loaded data item. The helpers below write the post-processing parameters as domain
 * metadata, check them against the current settings, and read the calibration sensitivity and
 * fractiles.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using SystemMath = System.Math;

namespace DORRIBEX.Shared.Core.Helpers;

public partial class GenerateDownSampledRecordings
{
	/// <summary>
	/// Copies the samples from startTime to endTime out of srcStorage into a new storage at
	/// dstFilePath. Progress is reported only when both taskNum and taskNumber are given, and the
	/// share reported is placed inside the taskNumber-th of taskNum equal slices.
	/// </summary>
	public void GenerateFastLoggingFile(DateTime startTime, DateTime endTime, Measurement baseMeasurement, Storage srcStorage, string dstFilePath, string totalFilePath, bool isStatistics = false, int taskNum = int.MinValue, int taskNumber = int.MinValue)
	{
		long totalSequenceLength = 0;
		Mvx.IoCProvider.TryResolve(out IProgressService progressService);
		// The logging period comes from the index mapping of the first sequence named like
		// LoggingPeriodTime or ElapsedTime. First throws when the table has no such sequence.
		Sequence<BKTimeSpan> firstsequence = (Sequence<BKTimeSpan>)srcStorage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
		if (!firstsequence.IndexMapping.InitialValue.HasValue) throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
		BKTimeSpan timeInterval = new BKTimeSpan(firstsequence.IndexMapping.InitialValue.Value.Ticks);
		IMeasurementStorageService measurementStorageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();
		IndexMap indexMap = PELTAVELStorageService.GetIndexMap(srcStorage.Path);
		// RangeEnd starts one logging period before startTime, so the first window opens exactly
		// at startTime. With a 0.1 s period and a 10:00:00 start, RangeEnd is 09:59:59.9.
		DataRequest request = new DataRequest()
		{
			RangeEnd = startTime.AddSeconds(-timeInterval.TotalSeconds),
			MinNoOfPoints = int.MaxValue,
			Measurements = new List<Measurement> { baseMeasurement },
			LoggedData = isStatistics ? LoggedData.DirectStatistics : LoggedData.Fast,
			PostProcessingParameters = baseMeasurement?.Project?.ReadPostProcessingParametersSettings(),
			LoadedRangeEnd = startTime - timeInterval.TimeSpan,
            GetWeatherData = true,
		};
		long dataIndexFrom = PELTAVELStorageService.GetIndexFromTime(startTime, srcStorage.Path, true, srcStorage);
		long dataIndexTo = PELTAVELStorageService.GetIndexFromTime(endTime, srcStorage.Path, true, srcStorage);
		long totalpoints = PELTAVELStorageService.GetIndexFromTime(baseMeasurement.EndDateTimeOffset.DateTime, srcStorage.Path, true, srcStorage);
		var progress = totalpoints / (dataIndexTo - dataIndexFrom);
		// The using declaration disposes the destination when the method ends, and that includes
		// the early return on cancellation.
		using var dstStorage = new Storage(dstFilePath, StreamMode.SequentialWrite);
		{
			totalSequenceLength = srcStorage.FirstTable.Length;
			int buffersize = 10000;
			srcStorage.FirstTable.CreateDataBuffers(buffersize, true);
			Table srcTable = srcStorage.FirstTable;
			var metaversion = new MetadataItem<int>("FileVersion", FileVersion);
			dstStorage.Domaindata.Set(metaversion);
			dstStorage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;

			getOverloads(baseMeasurement, startTime, endTime, srcStorage, false);

			// The destination table's start time is the cut's start, not the source's start.
			Table dstTable = dstStorage.AddClockSource().AddTable(-1);
			dstTable.Description.StartTime = new StartTime(startTime, 0);
			MakeSequences(srcStorage, null, null, dstTable, totalFilePath, null, 1, true);
			// The header is saved before the destination gets its data buffers and before any rows
			// are written.
			dstStorage.Save();

			dstTable.CreateDataBuffers(buffersize, true);

			long idx = 0;
			int prevIndex = 0;
			int m = 0;
			// When the measurement is a loaded CIC measurement, no window is read and the
			// destination holds only its header and sequences.
			while (idx < totalSequenceLength && !baseMeasurement.IsloadedCICMeasurement)
			{
				dstTable.CreateDataBuffers(buffersize, true);
				// Each window starts one period after the last one ended and spans buffersize - 1
				// periods, so it holds 10000 samples. With a 0.1 s period, a window starting at
				// 10:00:00 ends at 10:16:39.9.
				request.RangeStart = request.RangeEnd.AddSeconds(timeInterval.TotalSeconds);
				request.RangeEnd = request.RangeStart.AddSeconds(timeInterval.TotalSeconds * (buffersize - 1));
				if (request.RangeEnd > endTime) request.RangeEnd = endTime;
				// A window shorter than one second is stretched to one second, even past endTime.
				// For example, a start of 10:30:00.5 against an endTime of 10:30:00.8 gives an end
				// of 10:30:01.5.
				if ((request.RangeEnd - request.RangeStart) < TimeSpan.FromSeconds(1)) request.RangeEnd = request.RangeStart.AddSeconds(1);
				request.LoadedRangeEnd = request.RangeEnd;
				request.LoadedRangeStart = request.RangeStart;
				measurementStorageService.LoadRequestedData(out var isCancelling, request, null, false, buffersize);
				int count = 0;
				// Only data items with broadband entries are written. idx grows by the length of
				// the first broadband buffer, and count keeps the length of the last item written.
				for (int index = 0; index < request.Data.Count; index++)
				{
					if (request.Data[index].BroadbandBuffer.Count != 0)
					{
						idx += request.Data[index].BroadbandBuffer.Count != 0 ? request.Data[index].BroadbandBuffer.First().Value.Count : request.Data[index].SpectrumBuffer.First().Value.Count;
						GenerateFastLogging(request.Data[index], srcTable.Storage, dstTable);
						count = request.Data[index].BroadbandBuffer.First().Value.Count;
					}
					// Returning here leaves the windows already written in the destination file.
					if (progressService?.IsCancelling == true)
						return;
				}
				if (taskNum != int.MinValue && taskNumber != int.MinValue)
				{
					// totalSequenceLength / progress is integer division, so it is close to the
					// cut's length. For example, 100000 / 5 = 20000, and with idx at 10000 tempIdx
					// is 0.5. With taskNum 4 and taskNumber 2 the report is 12.5 + 25, which is
					// cast to 37. For taskNum 3, 100 / 3 gives 33.
					var tempIdx = Convert.ToDouble(idx) / Convert.ToDouble(totalSequenceLength / progress);
					progressService?.Report((int)(tempIdx * 100 / taskNum + ((taskNumber - 1) * (100 / taskNum))), ProgressDialogType.None);
				}
				var seq = (Sequence<DataQuality>)srcStorage.Sequences.FirstOrDefault(s => s.DataType == typeof(DataQuality));
				// m is 0 only in the first window, so deviations are copied once per cut.
				for (int i = 0; m == 0 && i < seq.Deviations.Count; i++)
				{
					var dev = seq.Deviations[i];
					// Quality deviations are re-based to the start of the cut, once, in the first
					// window. With dataIndexFrom 500, a deviation at 620 becomes 120. Only indexes
					// from 0 up to dataIndexTo - dataIndexFrom, both inclusive, are copied to the
					// destination.
					dev.Index -= dataIndexFrom;
					if (dev.Index < 0 || dev.Index > dataIndexTo - dataIndexFrom)
						continue;
					// The deviation object from the source is added to the destination's
					// DataQuality sequence.
					dstStorage.Sequences.FirstOrDefault(s => s.DataType == typeof(DataQuality)).Deviations.Add(seq.Deviations[i]);
				}
				// The window is written with the count of the last item written and with
				// prevIndex, which is idx at the end of the previous window.
				dstTable.Write(0, count, prevIndex);
				// Convert.ToInt32 throws OverflowException once idx passes int.MaxValue.
				prevIndex = Convert.ToInt32(idx);

				if (request.RangeEnd >= endTime)
				{
					break;
				}
				m++;
			}
		}
	}

	/// <summary>
	/// Does the same cut for CPB data. It takes up to two sources, and each source is written to
	/// its own destination at the same position in the lists. Timing, indexes and
	/// totalSequenceLength come from the first source when it is given, otherwise from the second.
	/// </summary>
	public void GenerateFastCPBLoggingFile(DateTime startTime, DateTime endTime, Measurement baseMeasurement, Storage srcFastCPBStorage, string dstFastCPBLoggingPath, Storage srcFastCPBStorage2nd, string dstFastCPBLoggingPath2nd, string totalFilePath, bool isStatistics = false, int taskNum = int.MinValue, int taskNumber = int.MinValue)
	{
		long totalSequenceLength;
		int buffersize = 10000;
		totalSequenceLength = srcFastCPBStorage != null ? srcFastCPBStorage.FirstTable.Length : srcFastCPBStorage2nd.FirstTable.Length;
		Mvx.IoCProvider.TryResolve(out IProgressService progressService);
		Sequence<BKTimeSpan> firstsequence = srcFastCPBStorage != null ? (Sequence<BKTimeSpan>)srcFastCPBStorage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime")) : (Sequence<BKTimeSpan>)srcFastCPBStorage2nd.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
		if (!firstsequence.IndexMapping.InitialValue.HasValue) throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
		BKTimeSpan timeInterval = new BKTimeSpan(firstsequence.IndexMapping.InitialValue.Value.Ticks);
		IMeasurementStorageService measurementStorageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();

		// The first source is added even when null so that index mL keeps each source paired with
		// its destination. The second source is added only when present.
		List<Storage> _storage = new List<Storage>();
		_storage.Add(srcFastCPBStorage);
		if (srcFastCPBStorage2nd != null)
		{
			srcFastCPBStorage2nd.FirstTable.CreateDataBuffers(buffersize, true);
			_storage.Add(srcFastCPBStorage2nd);
		}
		List<Storage> _dstStorage = new List<Storage>();
		// Both destinations are created whether or not their sources exist. A skipped source
		// leaves a destination with no header written by this method.
		var dstStorage = new Storage(dstFastCPBLoggingPath, StreamMode.SequentialWrite);
		var dstStorage2nd = new Storage(dstFastCPBLoggingPath2nd, StreamMode.SequentialWrite);
		_dstStorage.Add(dstStorage);
		_dstStorage.Add(dstStorage2nd);
		long dataIndexFrom = srcFastCPBStorage != null ? PELTAVELStorageService.GetIndexFromTime(startTime, srcFastCPBStorage.Path, true, srcFastCPBStorage) : PELTAVELStorageService.GetIndexFromTime(startTime, srcFastCPBStorage2nd.Path, true, srcFastCPBStorage2nd);
		long dataIndexTo = srcFastCPBStorage != null ? PELTAVELStorageService.GetIndexFromTime(endTime, srcFastCPBStorage.Path, true, srcFastCPBStorage) : PELTAVELStorageService.GetIndexFromTime(endTime, srcFastCPBStorage2nd.Path, true, srcFastCPBStorage2nd);
		long totalpoints = srcFastCPBStorage != null ? PELTAVELStorageService.GetIndexFromTime(baseMeasurement.EndDateTimeOffset.DateTime, srcFastCPBStorage.Path, true, srcFastCPBStorage) : PELTAVELStorageService.GetIndexFromTime(baseMeasurement.EndDateTimeOffset.DateTime, srcFastCPBStorage2nd.Path, true, srcFastCPBStorage2nd);
		var progress = totalpoints / (dataIndexTo - dataIndexFrom);
		for (int mL = 0; mL < _storage.Count; mL++)
		{
			if (_storage[mL] == null) continue;
			{                 
				// A fresh request for each source restarts the windows at startTime, using
				// DirectFastCpbStatistics when statistics are requested.
				DataRequest request = new DataRequest()
				{
					RangeEnd = startTime.AddSeconds(-timeInterval.TotalSeconds),
					MinNoOfPoints = int.MaxValue,
					Measurements = new List<Measurement> { baseMeasurement },
					LoggedData = isStatistics ? LoggedData.DirectFastCpbStatistics : LoggedData.Fast,
					PostProcessingParameters = baseMeasurement?.Project?.ReadPostProcessingParametersSettings(),
					LoadedRangeEnd = startTime - timeInterval.TimeSpan,
                    GetWeatherData = true,
				};

				Table srcTable = _storage[mL].FirstTable;               
				var metaversion = new MetadataItem<int>("FileVersion", FileVersion);
				_dstStorage[mL].Domaindata.Set(metaversion);
                _dstStorage[mL].ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;

                getOverloads(baseMeasurement, startTime, endTime, _storage[mL], true);

				var MYTable = _dstStorage[mL].AddClockSource().AddTable(-1);
				MYTable.Description.StartTime = new StartTime(startTime, 0);
				MakeSequences(_storage[mL], null, null, MYTable, totalFilePath, null, 1, true);

				_dstStorage[mL].Save();
				MYTable.CreateDataBuffers(buffersize, true);
                 
				// idx, prevIndex and m restart for each source, but the loop bound is the length
				// of whichever source gave totalSequenceLength.
				long idx = 0;
				int prevIndex = 0;
				int m = 0;
				while (idx < totalSequenceLength && !baseMeasurement.IsloadedCICMeasurement)
				{
					MYTable.CreateDataBuffers(buffersize, true);
					request.RangeStart = request.RangeEnd.AddSeconds(timeInterval.TotalSeconds);
					request.RangeEnd = request.RangeStart.AddSeconds(timeInterval.TotalSeconds * (buffersize - 1));
					if (request.RangeEnd > endTime) request.RangeEnd = endTime;
					if ((request.RangeEnd - request.RangeStart) < TimeSpan.FromSeconds(1)) request.RangeEnd = request.RangeStart.AddSeconds(1);
					request.LoadedRangeEnd = request.RangeEnd;
					request.LoadedRangeStart = request.RangeStart;
					measurementStorageService.LoadRequestedData(out var isCancelling, request, null, false, buffersize);
					int count = 0;
					for (int indexsroueu = 0; indexsroueu < request.Data.Count; indexsroueu++)
					{
						// Here items are chosen by their spectrum entries. idx prefers the
						// broadband length when there is one, and each item is written at once
						// rather than once per window.
						if (request.Data[indexsroueu].SpectrumBuffer.Count != 0)
						{
							idx += request.Data[indexsroueu].BroadbandBuffer.Count != 0 ? request.Data[indexsroueu].BroadbandBuffer.First().Value.Count : request.Data[indexsroueu].SpectrumBuffer.First().Value.Count;
							GenerateFastCPBLogging(request.Data[indexsroueu], srcTable.Storage, MYTable);
							count = request.Data[indexsroueu].SpectrumBuffer.First().Value.Count;
							MYTable.Write(0, count, prevIndex);
						}
						if (progressService?.IsCancelling == true)
							return;
					}

					if (taskNum != int.MinValue && taskNumber != int.MinValue)
					{
						// Unlike the fast file, progress here is idx divided by the source's full
						// length.
						var tempIdx = Convert.ToDouble(idx) / Convert.ToDouble(totalSequenceLength);
						progressService?.Report((int)(tempIdx * 100 / taskNum + ((taskNumber - 1) * (100 / taskNum))), ProgressDialogType.None);
					}
					// Each source copies its own deviations into its own destination, again only
					// in the first window.
					var seq = (Sequence<DataQuality>)_storage[mL].Sequences.FirstOrDefault(s => s.DataType == typeof(DataQuality));
					for (int i = 0; m == 0 && i < seq.Deviations.Count; i++)
					{
						var dev = seq.Deviations[i];
						dev.Index -= dataIndexFrom;
						if (dev.Index < 0 || dev.Index > dataIndexTo - dataIndexFrom)
							continue;
						_dstStorage[mL].Sequences.FirstOrDefault(s => s.DataType == typeof(DataQuality)).Deviations.Add(seq.Deviations[i]);
					}
					prevIndex = Convert.ToInt32(idx);

					if (request.RangeEnd >= endTime)
					{
						break;
					}
					m++;
				}
			}
		}
		// Both destinations are closed only after every source has been processed.
		dstStorage?.Dispose();
		dstStorage2nd?.Dispose();
	}

	/// <summary>
	/// Stores each parameter under a key made of the PostProcessingParameter constant and the
	/// parameter's list index i, plus suffixes. For example, a Moving parameter at i = 2 sets keys
	/// ending 2, 2Value and 2Value2.
	/// </summary>
	private void SetPostProcessingInfo(Storage storage, List<PostProcessingParameter> postProcessingParameters, Measurement measurement)
	{
		for (int i = 0; i < postProcessingParameters.Count; i++)
		{
			var postProcParameter = postProcessingParameters[i];
			var metaPpN = new MetadataItem<string>($"{ConfigurationConstants.PostProcessingParameter}{i}", postProcParameter.PersistedName);
			storage.Domaindata.Set(metaPpN);
			if (postProcParameter.PostProcessingParameterType != PostProcessingTypes.Lden &&
				postProcParameter.PostProcessingParameterType != PostProcessingTypes.Ldn)
			{
				var metaPpV = new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}Value", postProcParameter.Value);
				storage.Domaindata.Set(metaPpV);
			}
			if (postProcParameter.PostProcessingParameterType == PostProcessingTypes.Moving)
			{
				var metaPpV2 = new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}Value2", postProcParameter.Value2);
				storage.Domaindata.Set(metaPpV2);
			}
			if (postProcParameter.PostProcessingParameterType == PostProcessingTypes.Lden ||
				postProcParameter.PostProcessingParameterType == PostProcessingTypes.Ldn)
			{
				// When the measurement does not allow assessments, levels are stored as
				// short.MinValue and dose counts as 0.
				storage.Domaindata.Set(new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}Value", measurement.AllowAssessments ? postProcParameter.Value : short.MinValue));
				storage.Domaindata.Set(new MetadataItem<int>($"{ConfigurationConstants.PostProcessingParameter}{i}DoseCount", measurement.AllowAssessments ? postProcParameter.LdenDoseCount : 0));
				storage.Domaindata.Set(new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}DayValue", measurement.AllowAssessments ? postProcParameter.LdenDayValue : short.MinValue));
				storage.Domaindata.Set(new MetadataItem<int>($"{ConfigurationConstants.PostProcessingParameter}{i}DayDoseCount", measurement.AllowAssessments ? postProcParameter.LdenDayDoseCount : 0));
				storage.Domaindata.Set(new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}EveningValue", measurement.AllowAssessments ? postProcParameter.LdenEveningValue : short.MinValue));
				storage.Domaindata.Set(new MetadataItem<int>($"{ConfigurationConstants.PostProcessingParameter}{i}EveningDoseCount", measurement.AllowAssessments ? postProcParameter.LdenEveningDoseCount : 0));
				storage.Domaindata.Set(new MetadataItem<short>($"{ConfigurationConstants.PostProcessingParameter}{i}NightValue", measurement.AllowAssessments ? postProcParameter.LdenNightValue : short.MinValue));
				storage.Domaindata.Set(new MetadataItem<int>($"{ConfigurationConstants.PostProcessingParameter}{i}NightDoseCount", measurement.AllowAssessments ? postProcParameter.LdenNightDoseCount : 0));
			}
		}
	}

	/// <summary>
	/// Returns false when the Moving, Lden or Ldn parameters stored in the domain data and the ones
	/// passed in differ in either direction. Other parameter types are not compared.
	/// </summary>
	private bool IsPostProcessingUpToDate(Storage storage, List<PostProcessingParameter> postProcessingParameters)
	{
		List<string> domainDataPostProcessingParameters = new();
		// Every metadata item whose name contains the prefix is collected as text, so the Value
		// entries become number strings that match none of the keywords checked below.
		foreach (var metadataItem in storage.Domaindata)
		{
			if (metadataItem.Name.Contains(ConfigurationConstants.PostProcessingParameter))
				domainDataPostProcessingParameters.Add($"{metadataItem.Value}");
		}
		// any1 catches a stored Moving, Lden or Ldn name that is missing from the current list.
		// Stored "Moving..." with no current Moving parameter makes the method return false.
		var any1 = domainDataPostProcessingParameters.Any(
			d =>
				((d.Contains("Moving") || d.Contains(ConfigurationConstants.Lden) ||
				  d.Contains(ConfigurationConstants.Ldn))) &&
				postProcessingParameters.All(p => p.PersistedName != d));
		// any2 catches a current Moving, Lden or Ldn parameter that was never stored.
		var any2 = postProcessingParameters.Any(
			p =>
				((p.PersistedName.Contains("Moving") ||
				  p.PersistedName.Contains(ConfigurationConstants.Lden) ||
				  p.PersistedName.Contains(ConfigurationConstants.Ldn)) &&
				 domainDataPostProcessingParameters.All(d => p.PersistedName != d)));
		return !(any1 || any2);
	}

	private void SetupStatistics(Measurement measurement)
	{
		// Reads the calibration sensitivity from the measurement chain. When it is missing, 0.05
		// is used.
		var sensitivity = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Signal/CalibrationSensitivity", "");
		var numberSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
		// Both '.' and ',' are turned into the current culture's decimal separator before
		// Convert.ToSingle, which parses with that culture. Under a culture using commas, "0.0316"
		// becomes "0,0316" and parses as 0.0316.
		_sensitivity = sensitivity == null ? 0.05f : Convert.ToSingle(sensitivity.ToString().Replace(".", numberSeparator).Replace(",", numberSeparator));
		_fractiles = measurement.Fractiles;
	}
}
