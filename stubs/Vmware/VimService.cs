// Stands in for the vSphere web service and its SOAP proxy. It sends nothing over a network: it
// is the server too, and answers each call from the XML inventory file named by the environment
// variable VIM_INVENTORY, saving every change back to that file.
namespace Vmware
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Xml.Serialization;

  public class VimService : IDisposable
  {
    public string Url;
    public CookieContainer CookieContainer;

    Inventory inventory;
    string inventoryPath;
    XmlSerializer serializer;
    Dictionary<string, PropertyFilterSpec> filters = new Dictionary<string, PropertyFilterSpec>();
    // The value of each filter's property path as the last WaitForUpdates reported it
    Dictionary<string, object> reported = new Dictionary<string, object>();
    int filterCount;
    int version;

    public void Dispose()
    {
    }

    public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
    {
      // The URL is only parsed, so only a malformed one fails here; the connection error below
      // depends on VIM_INVENTORY alone.
      new Uri(Url);
      inventoryPath = Environment.GetEnvironmentVariable("VIM_INVENTORY");
      if (inventoryPath == null || !File.Exists(inventoryPath))
      {
        throw new WebException("Unable to connect to the remote server");
      }

      Type[] types = typeof(VimService).Assembly.GetTypes().Where(t => t.IsPublic && t != typeof(VimService)).ToArray();
      serializer = new XmlSerializer(typeof(Inventory), types.Append(typeof(ManagedObjectReference[])).ToArray());
      using (Stream file = File.OpenRead(inventoryPath))
      {
        inventory = (Inventory)serializer.Deserialize(file);
      }

      ServiceContent content = new ServiceContent();
      content.rootFolder = inventory.rootFolder;
      content.propertyCollector = Reference("PropertyCollector", "propertyCollector");
      content.sessionManager = Reference("SessionManager", "SessionManager");
      content.perfManager = Reference("PerformanceManager", "PerfMgr");
      return content;
    }

    public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
    {
      // A mismatch throws a plain Exception, unlike the real service, which answers with a SOAP
      // fault.
      if (userName != inventory.userName || password != inventory.password)
      {
        throw new Exception("Cannot complete login due to an incorrect user name or password.");
      }
      return new UserSession();
    }

    /// <summary>
    /// No call in this stub checks for a login, so Logout has nothing to end, whereas the real
    /// service rejects calls from a logged-out session.
    /// </summary>
    public void Logout(ManagedObjectReference _this)
    {
    }

    /// <summary>
    /// Walks from each object spec's object along its select set, and returns the properties
    /// asked for of every object reached that a property spec's type covers.
    /// </summary>
    public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
    {
      List<ObjectContent> results = new List<ObjectContent>();
      foreach (PropertyFilterSpec spec in specSet)
      {
        Dictionary<string, TraversalSpec> named = new Dictionary<string, TraversalSpec>();
        List<ObjectContent> reached = new List<ObjectContent>();
        HashSet<(ObjectContent, TraversalSpec)> followed = new HashSet<(ObjectContent, TraversalSpec)>();
        foreach (ObjectSpec start in spec.objectSet)
        {
          Name(start.selectSet, named);
        }
        foreach (ObjectSpec start in spec.objectSet)
        {
          Walk(Find(start.obj), start.skip, start.selectSet, named, reached, followed);
        }

        foreach (ObjectContent entity in reached)
        {
          PropertySpec[] covering = spec.propSet.Where(p => Covers(p.type, entity.obj.type)).ToArray();
          if (covering.Length > 0)
          {
            ObjectContent result = new ObjectContent();
            result.obj = entity.obj;
            result.propSet = covering.Any(p => p.all) ? entity.propSet :
                covering.SelectMany(p => p.pathSet).Distinct().Select(path => Property(path, Read(entity, path))).Where(p => p.val != null).ToArray();
            results.Add(result);
          }
        }
      }
      return results.ToArray();
    }

    public ManagedObjectReference CreateFilter(ManagedObjectReference _this, PropertyFilterSpec spec, bool partialUpdates)
    {
      // partialUpdates is ignored in this stub.
      ManagedObjectReference filter = Reference("PropertyFilter", "filter-" + ++filterCount);
      filters[filter.Value] = spec;
      return filter;
    }

    /// <summary>
    /// With version "" every filter's paths are answered as they stand; with a later version, the
    /// paths whose values changed since they were last answered.
    /// </summary>
    public UpdateSet WaitForUpdates(ManagedObjectReference _this, string version)
    {
      // Returns at once, even with no changes, where the real WaitForUpdates blocks until
      // something changes; only each filter's first object spec and first property spec are
      // watched, and every version other than "" is treated alike.
      List<PropertyFilterUpdate> filterSet = new List<PropertyFilterUpdate>();
      foreach (KeyValuePair<string, PropertyFilterSpec> filter in filters)
      {
        ObjectContent entity = Find(filter.Value.objectSet[0].obj);
        List<PropertyChange> changes = new List<PropertyChange>();
        foreach (string path in filter.Value.propSet[0].pathSet)
        {
          object value = Read(entity, path);
          object last;
          if (version == "" || !reported.TryGetValue(filter.Key + path, out last) || !Equals(last, value))
          {
            PropertyChange change = new PropertyChange();
            change.name = path;
            change.op = PropertyChangeOp.assign;
            change.val = value;
            changes.Add(change);
          }
          reported[filter.Key + path] = value;
        }

        if (changes.Count > 0)
        {
          ObjectUpdate update = new ObjectUpdate();
          update.kind = (version == "") ? ObjectUpdateKind.enter : ObjectUpdateKind.modify;
          update.changeSet = changes.ToArray();
          PropertyFilterUpdate filterUpdate = new PropertyFilterUpdate();
          filterUpdate.objectSet = new ObjectUpdate[] { update };
          filterSet.Add(filterUpdate);
        }
      }

      UpdateSet updateSet = new UpdateSet();
      updateSet.version = (++this.version).ToString();
      updateSet.filterSet = filterSet.ToArray();
      return updateSet;
    }

    public void DestroyPropertyFilter(ManagedObjectReference _this)
    {
      filters.Remove(_this.Value);
    }

    public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
    {
      // host is ignored in this stub.
      return PowerTask(_this, Runtime(_this).powerState != VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOn);
    }

    public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
    {
      return PowerTask(_this, Runtime(_this).powerState != VirtualMachinePowerState.poweredOff, VirtualMachinePowerState.poweredOff);
    }

    public ManagedObjectReference ResetVM_Task(ManagedObjectReference _this)
    {
      return PowerTask(_this, Runtime(_this).powerState == VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.poweredOn);
    }

    public ManagedObjectReference SuspendVM_Task(ManagedObjectReference _this)
    {
      return PowerTask(_this, Runtime(_this).powerState == VirtualMachinePowerState.poweredOn, VirtualMachinePowerState.suspended);
    }

    public void RebootGuest(ManagedObjectReference _this)
    {
      GuestCall(_this, VirtualMachinePowerState.poweredOn);
    }

    public void ShutdownGuest(ManagedObjectReference _this)
    {
      GuestCall(_this, VirtualMachinePowerState.poweredOff);
    }

    public void StandbyGuest(ManagedObjectReference _this)
    {
      GuestCall(_this, VirtualMachinePowerState.suspended);
    }

    public PerfProviderSummary QueryPerfProviderSummary(ManagedObjectReference _this, ManagedObjectReference entity)
    {
      PerfProviderSummary summary = new PerfProviderSummary();
      summary.refreshRate = Perf(entity).refreshRate;
      return summary;
    }

    public DateTime CurrentTime(ManagedObjectReference _this)
    {
      return DateTime.Now;
    }

    public PerfMetricId[] QueryAvailablePerfMetric(ManagedObjectReference _this, ManagedObjectReference entity, DateTime beginTime,
        bool beginTimeSpecified, DateTime endTime, bool endTimeSpecified, int intervalId, bool intervalIdSpecified)
    {
      // The begin and end times and the Specified flags are ignored; only the interval filters the
      // metrics.
      return Perf(entity).samples.Where(s => s.intervalId == intervalId).Select(s => MetricId(s.counterId, s.instance)).ToArray();
    }

    public PerfCounterInfo[] QueryPerfCounter(ManagedObjectReference _this, int[] counterId)
    {
      return inventory.counters.Where(c => counterId.Contains(c.key)).ToArray();
    }

    /// <summary>
    /// Answers each asked metric with its last maxSample samples at the spec's interval.
    /// </summary>
    public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
    {
      List<PerfEntityMetricBase> metrics = new List<PerfEntityMetricBase>();
      foreach (PerfQuerySpec spec in querySpec)
      {
        PerfEntityMetric metric = new PerfEntityMetric();
        metric.value = spec.metricId.Select(id =>
        {
          PerfMetricIntSeries series = new PerfMetricIntSeries();
          series.id = id;
          // The spec's start and end times are ignored; the samples are only cut to the last
          // maxSample.
          series.value = Perf(spec.entity).samples.Where(s => s.intervalId == spec.intervalId && s.counterId == id.counterId && s.instance == id.instance)
              .SelectMany(s => s.value).TakeLast(spec.maxSample).ToArray();
          return (PerfMetricSeries)series;
        }).ToArray();
        metrics.Add(metric);
      }
      return metrics.ToArray();
    }

    /// <summary>
    /// Starts a task that ends at once: with success and the new power state when the VM's state
    /// allows the operation, else with an error naming the state it is in.
    /// </summary>
    ManagedObjectReference PowerTask(ManagedObjectReference vm, bool allowed, VirtualMachinePowerState state)
    {
      // The task is already finished when returned, where a real task may still be queued or
      // running; its info holds only state and error.
      TaskInfo info = new TaskInfo();
      info.state = allowed ? TaskInfoState.success : TaskInfoState.error;
      if (allowed)
      {
        Runtime(vm).powerState = state;
      }
      else
      {
        info.error = new LocalizedMethodFault();
        info.error.fault = new MethodFault();
        info.error.localizedMessage = StateMessage(vm);
      }

      ObjectContent task = new ObjectContent();
      task.obj = Reference("Task", "task-" + inventory.objects.Count);
      task.propSet = new DynamicProperty[] { Property("info", info) };
      inventory.objects.Add(task);
      Save();
      return task.obj;
    }

    void GuestCall(ManagedObjectReference vm, VirtualMachinePowerState state)
    {
      // The power state changes at once and a wrong state throws a plain Exception, whereas the
      // real guest operations only ask the guest to act and report a wrong state as a SOAP fault.
      if (Runtime(vm).powerState != VirtualMachinePowerState.poweredOn)
      {
        throw new Exception(StateMessage(vm));
      }
      Runtime(vm).powerState = state;
      Save();
    }

    string StateMessage(ManagedObjectReference vm)
    {
      string[] states = { "Powered off", "Powered on", "Suspended" };
      return "The attempted operation cannot be performed in the current state (" + states[(int)Runtime(vm).powerState] + ").";
    }

    VirtualMachineRuntimeInfo Runtime(ManagedObjectReference vm)
    {
      return (VirtualMachineRuntimeInfo)Read(Find(vm), "runtime");
    }

    void Save()
    {
      using (Stream file = File.Create(inventoryPath))
      {
        serializer.Serialize(file, inventory);
      }
    }

    /// <summary>
    /// Collects the traversal specs that the select sets name, nested ones included.
    /// </summary>
    static void Name(SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named)
    {
      foreach (TraversalSpec traversal in (selectSet ?? new SelectionSpec[0]).OfType<TraversalSpec>())
      {
        if (traversal.name == null || named.TryAdd(traversal.name, traversal))
        {
          Name(traversal.selectSet, named);
        }
      }
    }

    /// <summary>
    /// Reaches the object unless skipped, then follows each traversal spec whose type covers it,
    /// a plain selection spec standing for the traversal spec of its name. Each object is reached
    /// once, and each traversal is followed from an object once.
    /// </summary>
    void Walk(ObjectContent entity, bool skip, SelectionSpec[] selectSet, Dictionary<string, TraversalSpec> named,
        List<ObjectContent> reached, HashSet<(ObjectContent, TraversalSpec)> followed)
    {
      if (!skip && !reached.Contains(entity))
      {
        reached.Add(entity);
      }

      foreach (SelectionSpec selection in selectSet ?? new SelectionSpec[0])
      {
        TraversalSpec traversal = selection as TraversalSpec;
        if (traversal == null)
        {
          named.TryGetValue(selection.name, out traversal);
        }
        if (traversal != null && Covers(traversal.type, entity.obj.type) && followed.Add((entity, traversal)))
        {
          object target = Read(entity, traversal.path);
          foreach (ManagedObjectReference child in target as ManagedObjectReference[] ?? new[] { target as ManagedObjectReference })
          {
            if (child != null)
            {
              Walk(Find(child), traversal.skip, traversal.selectSet, named, reached, followed);
            }
          }
        }
      }
    }

    /// <summary>
    /// ManagedEntity covers every inventory entity, and ComputeResource covers a cluster.
    /// </summary>
    static bool Covers(string type, string entityType)
    {
      return type == entityType || (type == "ManagedEntity" && entityType != "Task") ||
          (type == "ComputeResource" && entityType == "ClusterComputeResource");
    }

    ObjectContent Find(ManagedObjectReference reference)
    {
      return inventory.objects.Find(o => o.obj.Value == reference.Value);
    }

    /// <summary>
    /// Reads a property along its dotted path, such as "info.state".
    /// </summary>
    static object Read(ObjectContent entity, string path)
    {
      string[] names = path.Split('.');
      DynamicProperty property = Array.Find(entity.propSet, p => p.name == names[0]);
      object value = (property == null) ? null : property.val;
      for (int i = 1; i < names.Length && value != null; i++)
      {
        value = value.GetType().GetField(names[i])?.GetValue(value);
      }
      return value;
    }

    PerfData Perf(ManagedObjectReference entity)
    {
      return inventory.perf.Find(p => p.entity == entity.Value) ?? new PerfData();
    }

    static ManagedObjectReference Reference(string type, string value)
    {
      ManagedObjectReference reference = new ManagedObjectReference();
      reference.type = type;
      reference.Value = value;
      return reference;
    }

    static DynamicProperty Property(string name, object value)
    {
      DynamicProperty property = new DynamicProperty();
      property.name = name;
      property.val = value;
      return property;
    }

    static PerfMetricId MetricId(int counterId, string instance)
    {
      PerfMetricId id = new PerfMetricId();
      id.counterId = counterId;
      id.instance = instance;
      return id;
    }
  }
}
