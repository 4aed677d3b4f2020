// Stands in for the vSphere web service: the inventory file that it answers from, read and saved
// with XmlSerializer. Each object is an ObjectContent holding every property the server has for
// it; a property's value names its type in xsi:type.
namespace Vmware
{
  using System.Collections.Generic;
  using System.Xml.Serialization;

  public class Inventory
  {
    public string userName;
    public string password;
    public ManagedObjectReference rootFolder;
    [XmlElement("object")]
    public List<ObjectContent> objects;
    [XmlElement("counter")]
    public PerfCounterInfo[] counters;
    [XmlElement("perf")]
    public List<PerfData> perf = new List<PerfData>();
  }

  /// <summary>
  /// The performance data of one entity: its refresh rate and its samples, oldest first.
  /// </summary>
  public class PerfData
  {
    [XmlAttribute]
    public string entity;
    [XmlAttribute]
    public int refreshRate = -1;
    [XmlElement("samples")]
    public List<PerfSamples> samples = new List<PerfSamples>();
  }

  public class PerfSamples
  {
    [XmlAttribute]
    public int intervalId;
    [XmlAttribute]
    public int counterId;
    [XmlAttribute]
    public string instance = "";
    [XmlAttribute]
    public long[] value;
  }
}
