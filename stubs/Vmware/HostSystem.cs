// Stands in for the vSphere web service: the host's and datastore's types of its SOAP proxy, with
// the members that Dorlator reads.
namespace Vmware
{
  public class HostHardwareInfo
  {
    public HostCpuInfo cpuInfo;
    public long memorySize;
  }

  public class HostCpuInfo
  {
    public short numCpuCores;
  }

  public class HostConfigInfo
  {
    public AboutInfo product;
  }

  public class AboutInfo
  {
    public string name;
    public string fullName;
    public string vendor;
    public string version;
    public string build;
    public string localeVersion;
    public string localeBuild;
    public string osType;
    public string productLineId;
    public string apiType;
    public string apiVersion;
  }

  public class DatastoreSummary
  {
    public string name;
    public string url;
    public long capacity;
    public long freeSpace;
  }
}
