/*
 * Turns one virtual machine's property result into a flat VM record. Get takes the managed object
 * reference, then dispatches on each returned property name, filling scalar fields and appending
 * to the disk and datastore lists. Property names it does not recognise are ignored. Snapshot
 * trees are walked recursively to produce a single total.
 */
using System.Collections.Generic;

namespace Dorlator
{
	class VM
	{
		public string Name;
		public string Guest;
		public bool IsOnline;
		public Vmware.ManagedObjectReference ManagedId;
		public int SnapshotCount;
		public int MemoryMB;
		public int Cpus;
		public List<Disk> Disks = new List<Disk>();
		public List<GuestDisk> GuestDisks = new List<GuestDisk>();
		public List<string> DataStores = new List<string>();

		/// <summary>
		/// Returns null for null input. Fields whose property was not returned keep their defaults:
		/// null, 0, false or an empty list.
		/// </summary>
		public static VM Get(Vmware.ObjectContent TheVM)
		{
			if (TheVM == null)
				return null;

			var Vm = new VM();
			Vm.ManagedId = TheVM.obj;

			if(TheVM.propSet != null)
			{
				foreach(var Prop in TheVM.propSet)
					switch(Prop.name)
					{
						case "name": Vm.Name = (string)Prop.val; break;
						case "guest":
							var Guest = (Vmware.GuestInfo)Prop.val;
							if(Guest.disk != null)
								foreach(var Disk in Guest.disk)
								{
									var TheDisk = new GuestDisk();
									TheDisk.Capacity = Disk.capacity;
									TheDisk.Freespace = Disk.freeSpace;
									TheDisk.PathName = Disk.diskPath;
									Vm.GuestDisks.Add(TheDisk);
								}

							break;
						case "runtime":
							var RunInfo = (Vmware.VirtualMachineRuntimeInfo)Prop.val;
							// Any power state other than poweredOn, including suspended, counts as
							// offline.
							Vm.IsOnline = RunInfo.powerState == Vmware.VirtualMachinePowerState.poweredOn;
							break;
						case "config":
							var Config = (Vmware.VirtualMachineConfigInfo)Prop.val;
							Vm.Guest = Config.guestFullName;
							Vm.MemoryMB = Config.hardware.memoryMB;
							Vm.Cpus = Config.hardware.numCPU;

							foreach(var St in Config.datastoreUrl)
								Vm.DataStores.Add(St.name);

							foreach(var Device in Config.hardware.device)
							{
								// Only VirtualDisk devices become Disk entries; controllers,
								// network cards and other devices are skipped.
								var Disk = Device as Vmware.VirtualDisk;
								if(Disk != null)
								{
									var TheDisk = new Disk();
									TheDisk.CapacityKB = Disk.capacityInKB;
									TheDisk.Id = Disk.key;
									TheDisk.Name = Disk.deviceInfo.label;
									Vm.Disks.Add(TheDisk);
								}
							}
							break;
						case "snapshot":
							// The as-cast yields null when the value is not snapshot info, and
							// CountSnapshots turns that into 0.
							var Snapshot = Prop.val as Vmware.VirtualMachineSnapshotInfo;
							Vm.SnapshotCount = CountSnapshots(Snapshot);
							break;
					}
			}

			return Vm;
		}

		private static int CountSnapshots(Vmware.VirtualMachineSnapshotInfo Info)
		{
			if(Info == null || Info.rootSnapshotList == null)
				return 0;

			int Count = 0;
			foreach(var RootTree in Info.rootSnapshotList)
				RecursiveSnapshotTreeCount(ref Count, RootTree);

			return Count;
		}

		/// <summary>
		/// Pre-order walk that adds one per non-null node to the shared ref counter. For example, a
		/// root with two children, one of which has its own child, yields 4.
		/// </summary>
		private static void RecursiveSnapshotTreeCount(ref int Count, Vmware.VirtualMachineSnapshotTree Tree)
		{
			if(Tree == null)
				return;

			Count++;

			if(Tree.childSnapshotList == null)
				return;

			foreach(var Child in Tree.childSnapshotList)
				RecursiveSnapshotTreeCount(ref Count, Child);
		}

		public class Disk
		{
			public int Id;
			public long CapacityKB;
			public string Name;
		}

		public class GuestDisk
		{
			public long Capacity;
			public long Freespace;
			public string PathName;
		}
	}
}
