// Stands in for the vSphere web service: the virtual machine's types of its SOAP proxy, with the
// members that Dorlator reads.
namespace Vmware
{
  public enum VirtualMachinePowerState
  {
    poweredOff,
    poweredOn,
    suspended
  }

  public class VirtualMachineRuntimeInfo
  {
    public VirtualMachinePowerState powerState;
  }

  public class GuestInfo
  {
    public GuestDiskInfo[] disk;
  }

  public class GuestDiskInfo
  {
    public string diskPath;
    public long capacity;
    public long freeSpace;
  }

  public class VirtualMachineConfigInfo
  {
    public string guestFullName;
    public VirtualHardware hardware;
    public VirtualMachineConfigInfoDatastoreUrlPair[] datastoreUrl;
  }

  public class VirtualMachineConfigInfoDatastoreUrlPair
  {
    public string name;
  }

  public class VirtualHardware
  {
    public int numCPU;
    public int memoryMB;
    public VirtualDevice[] device;
  }

  public class VirtualDevice
  {
    public int key;
    public Description deviceInfo;
  }

  public class VirtualDisk : VirtualDevice
  {
    public long capacityInKB;
  }

  public class Description
  {
    public string label;
  }

  public class VirtualMachineSnapshotInfo
  {
    public VirtualMachineSnapshotTree[] rootSnapshotList;
  }

  public class VirtualMachineSnapshotTree
  {
    public VirtualMachineSnapshotTree[] childSnapshotList;
  }
}
