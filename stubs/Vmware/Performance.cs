// Stands in for the vSphere web service: the performance manager's types of its SOAP proxy, with
// the members that Dorlator reads or sets.
namespace Vmware
{
  public enum PerfSummaryType
  {
    average,
    maximum,
    minimum,
    latest,
    summation,
    none
  }

  public class ElementDescription : Description
  {
    public string key;
  }

  public class PerfCounterInfo
  {
    public int key;
    public ElementDescription nameInfo;
    public ElementDescription groupInfo;
    public ElementDescription unitInfo;
    public PerfSummaryType rollupType;
  }

  public class PerfProviderSummary
  {
    public int refreshRate;
  }

  public class PerfMetricId
  {
    public int counterId;
    public string instance;
  }

  /// <summary>
  /// Unlike vSphere's PerfQuerySpec, this stub has no startTime, endTime or format, so a query
  /// cannot set a time window or format.
  /// </summary>
  public class PerfQuerySpec
  {
    public ManagedObjectReference entity;
    public int maxSample;
    public bool maxSampleSpecified;
    public PerfMetricId[] metricId;
    public int intervalId;
    public bool intervalIdSpecified;
  }

  public class PerfEntityMetricBase
  {
  }

  public class PerfEntityMetric : PerfEntityMetricBase
  {
    public PerfMetricSeries[] value;
  }

  public class PerfMetricSeries
  {
    public PerfMetricId id;
  }

  public class PerfMetricIntSeries : PerfMetricSeries
  {
    public long[] value;
  }
}
