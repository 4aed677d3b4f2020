/*
 * Connects to a VMware VIM web service over SOAP, queries its inventory, its performance counters
 * and its tasks, and writes everything as XML elements to a writer the caller supplies. The caller
 * builds the object with a writer, calls Connect, then any of ControlVMs, GatherHostInfo or
 * EnumerateVMsAndStats, and finishes with Disconnect. Every query reads the ServiceContent and
 * VimService that Connect stores, so Connect must succeed first. Queries go through the property
 * collector: traversal specs say how to walk from the root folder through datacenters, folders,
 * compute resources, resource pools and hosts, and property specs say which properties come back.
 * Results are written out as they arrive rather than returned, and many failures become error
 * elements instead of exceptions.
 */
namespace Dorlator
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Security.Cryptography.X509Certificates;
  using System.Xml;

  /// <summary>
  /// Holds one connection at a time; the session fields below stay null until Connect fills them,
  /// and Disconnect clears them again.
  /// </summary>
  class VmwareServiceConnection
  {
    #region Fields
    /// <summary>
    /// The reference to the service instance 'ServiceInstance'
    /// </summary>
    Vmware.ManagedObjectReference ServiceRef;
    /// <summary>
    /// The reference to the VIM server
    /// </summary>
    Vmware.VimService VmService;
    /// <summary>
    /// Session object used to interact with server
    /// </summary>
    Vmware.UserSession CurrentSession;
    /// <summary>
    /// cached reference to the Service Content
    /// </summary>
    Vmware.ServiceContent Content;
    #endregion

    #region Fields for making the output

    /// <summary>
    /// XML writer used to make the output
    /// </summary>
    XmlTextWriter Writer;

    /// <summary>
    /// Verbose output - slow, but good for tracking down bugs
    /// </summary>
    bool Verbose;
    #endregion
    #region Static Arrays
    /// <summary>
    /// Subtypes that typeMatches accepts when the requested type is ManagedEntity. The list
    /// includes ManagedEntity itself, but typeMatches already accepts an exact match before it
    /// reaches this list.
    /// </summary>
    private static string[] managedEntityTypes = new string[] {
            "ManagedEntity",
            "ComputeResource",
            "ClusterComputeResource",
            "Datacenter",
            "Folder",
            "HostSystem",
            "ResourcePool",
            "VirtualMachine"
    };

    /// <summary>
    /// Types that typeMatches treats as a ComputeResource: the base type and the cluster variant.
    /// </summary>
    private static string[] computeResourceTypes = new string[] {
            "ComputeResource",
            "ClusterComputeResource"
    };

    /// <summary>
    /// Types that typeMatches treats as a HistoryCollector: the base type plus the event and task
    /// collectors.
    /// </summary>
    private static string[] historyCollectorTypes = new string[] {
            "HistoryCollector",
            "EventHistoryCollector",
            "TaskHistoryCollector"
    };
    #endregion

    /// <summary>
    /// Prevent default constructors
    /// </summary>
    private VmwareServiceConnection()
    {
    }

    /// <summary>
    /// Write a timestamp for performance analyze purposes
    /// </summary>
    /// <param name="message"></param>
    private void WriteTimeStamp(string message)
    {
      // Timestamps are written only in verbose mode, so a run that is not verbose produces no
      // timestamp elements at all.
      if (!Verbose)
      {
        return;
      }

      DateTime now = DateTime.Now;
      // Uses the local machine clock, not the server clock, and puts the short date and the long
      // time after the message.
      Writer.WriteElementString("timestamp", message + " " + now.ToShortDateString() + " " + now.ToLongTimeString());
    }

    /// <summary>
    /// Constructor, sets up the connection handling
    /// </summary>
    /// <param name="TheWriter"></param>
    /// <param name="verbose"></param>
    public VmwareServiceConnection(XmlTextWriter TheWriter, bool verbose)
    {
      // Only stores the writer and the verbose flag and builds the fixed ServiceInstance
      // reference; no network call happens until Connect.
      Verbose = verbose;
      Writer = TheWriter;
      // Both the type and the value of this reference are "ServiceInstance". Connect uses it to
      // fetch the ServiceContent, and EnumerateStats uses it to read the server clock.
      ServiceRef = new Vmware.ManagedObjectReference();
      ServiceRef.type = "ServiceInstance";
      ServiceRef.Value = "ServiceInstance";
    }

    #region Control-methods 

    /// <summary>
    /// Check to see if a is the same type as or a supertype of b
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns> 
    private bool typeMatches(string a, string b)
    {
      // Exact match first: typeMatches("HostSystem", "HostSystem") returns true here without
      // checking any list. String.Compare is case-sensitive, so "hostsystem" does not match
      // "HostSystem".
      if (String.Compare(a, b) == 0)
      {
        return true;
      }

      // Only three supertypes get special handling. For any other value of a, only the exact match
      // above can succeed; for example, typeMatches("ResourcePool", "VirtualMachine") is false.
      if (String.Compare(a, "ManagedEntity") == 0)
      {
        // Example: a = "ManagedEntity" and b = "Folder" finds Folder in the list and returns true.
        for (int i = 0; i < managedEntityTypes.Length; ++i)
        {
          if (String.Compare(managedEntityTypes[i], b) == 0)
          {
            return true;
          }
        }
      }
      else if (String.Compare(a, "ComputeResource") == 0)
      {
        // Example: a = "ComputeResource" and b = "ClusterComputeResource" returns true, while b =
        // "HostSystem" falls through to false.
        for (int i = 0; i < computeResourceTypes.Length; ++i)
        {
          if (String.Compare(computeResourceTypes[i], b) == 0)
          {
            return true;
          }
        }
      }
      else if (String.Compare(a, "HistoryCollector") == 0)
      {
        for (int i = 0; i < historyCollectorTypes.Length; ++i)
        {
          if (String.Compare(historyCollectorTypes[i], b) == 0)
          {
            return true;
          }
        }
      }
      // Reached when a is not one of the listed supertypes, or when b is not among its subtypes.
      return false;
    }

    /// <summary>
    /// Property Spec is used to make the query to the Propery Collector
    /// Manged Objects are wrapped with simple metadata such as name and
    /// type. The combination of the type and the MoRef can uniquely identify 
    /// an object. The Property Collector calls this metadata a Spec.
    /// The MoRef is called an ObjectSpec, and the type is called the 
    /// PropertySpec. There are two styles of PropertySpec, meaning you can 
    /// specify the properties you are interested in, or you can specify all 
    /// properties for a type.  Here we define the Propery Specs.
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    private Vmware.PropertySpec[] buildPropertySpecArray(string[][] info)
    {
      // Eliminate duplicates
      Hashtable tInfo = new Hashtable();
      // Each row of info is a type name followed by zero or more property paths. Rows with the
      // same type are merged into one property set, and a property named twice is kept once.
      ArrayList pSpecs = new ArrayList();
      {
        for (int ii = 0; ii < info.Length; ++ii)
        {
          // typeSkipped makes the inner loop pass over column 0, the type name, and collect only
          // the columns after it.
          bool typeSkipped = false;
          Hashtable props = (Hashtable)tInfo[info[ii][0]];
          // First row seen for this type: create its property set here, so that later rows for the
          // same type add to it.
          if (props == null)
          {
            props = new Hashtable();
            tInfo[info[ii][0]] = props;
          }
          for (int jj = 0; jj < info[ii].Length; ++jj)
          {
            String propName = info[ii][jj];
            if (typeSkipped)
            {
              if (!props.Contains(propName))
              {
                // The Hashtable works as a set: only its keys are read later, and the stored value
                // is never used.
                props[propName] = String.Empty;
              }
            }
            else
            {
              typeSkipped = true;
            }
          }
        }
      }
      // count the number of properties.
      {

        // Builds one PropertySpec per distinct type. Hashtable key order is not defined, so the
        // order of the specs, and of the paths inside each spec, can differ from the input order.
        foreach (string t in tInfo.Keys)
        {
          Vmware.PropertySpec pSpec = new Vmware.PropertySpec();
          Hashtable props = (Hashtable)tInfo[t];
          int ii = 0;
          pSpec.type = t;
          // A type listed with no properties gets all = true and an empty pathSet, which asks for
          // every property. Example:
          // {{"VirtualMachine","name"},{"VirtualMachine","name","runtime"},{"HostSystem"}} gives
          // VirtualMachine the paths name and runtime with all false, and gives HostSystem all
          // true.
          pSpec.all = props.Count == 0;
          pSpec.pathSet = new string[props.Count];
          foreach (string p in props.Keys)
          {
            pSpec.pathSet[ii] = p;
            ++ii;
          }
          pSpecs.Add(pSpec);
        }
      }

      // ToArray with the element type returns a typed PropertySpec array, which the SOAP call
      // needs, instead of object[].
      return (Vmware.PropertySpec[])pSpecs.ToArray(typeof(Vmware.PropertySpec));
    }

    /// <summary>
    /// Property Spec - What to extract 
    /// Traverlsal Spec - How to get it from one node to another
    /// Object Spec - Starting place for traversal
    /// The overall goal is to build a PropertyFilterSpec, this is passed to
    /// the web service and the Vmware Server figures out the rest. 
    /// Traversal specs form the basis of navigation. If you want all property
    /// values for a given object type its only necessary to use one
    /// Propery Spec. However, when you're trying to get just one value (say
    /// the name of a host) then you have to navigate from the root to the host
    /// folder, to all of the datacenters, and then to all of the host folders
    /// in the datacenters to get to the hosts themselves. 
    /// For example, there is no way to get from HostSystems to VirtualMachines
    /// just following the schema. The schema tells us that a Vm has a property
    /// "host" that contains a managed object reference of the HostSystem that 
    /// the Vm is running on. The Traversal Spec is what tells the server how
    /// to get where you want. 
    /// </summary>
    /// <returns></returns>
    private Vmware.ObjectContent[] getContentsTree(
            string[][] info)
    {
      // A null or empty info returns null without calling the server; callers treat null like an
      // empty result.
      if ((info == null) || (info.Length == 0))
      {
        return null;
      }

      // Content comes from Connect, so calling this before a successful Connect fails on a null
      // Content.
      Vmware.ManagedObjectReference collector = Content.propertyCollector;
      Vmware.ManagedObjectReference root = Content.rootFolder;
      Vmware.SelectionSpec[] selectionSpecs;

      // Create full traversal spec for managed object views. Create spec 
      // for recursive traversal of following paths:

      selectionSpecs = buildFullTraversal();

      // Create Property Spec
      // Set the spec to set of props we want to retreive and for which
      // objects. 

      Vmware.PropertyFilterSpec spec = new Vmware.PropertyFilterSpec();
      // The property specs decide what comes back. Objects whose type has no spec are still walked
      // but are not reported.
      spec.propSet = buildPropertySpecArray(info);
      spec.objectSet = new Vmware.ObjectSpec[1];
      {
        spec.objectSet[0] = new Vmware.ObjectSpec();
        // The walk starts at the root folder. The selection set lets the server recurse from there
        // into every datacenter, folder, host, resource pool and VM that the named traversal specs
        // can reach.
        spec.objectSet[0].obj = root;

        // Do not prune the tree based on a succesful/unsuccesful evaluation
        spec.objectSet[0].skip = false;

        // Set the selection set. Used in conjuction with the traversal spec
        spec.objectSet[0].selectSet = selectionSpecs;
      }

      // A single RetrieveProperties call returns one ObjectContent per matching object, each with
      // its obj reference and the requested properties in propSet.
      return VmService.RetrieveProperties(collector,
              new Vmware.PropertyFilterSpec[] { spec });
    }

    /// <summary>
    /// Only returns one instance of a managed object 
    /// </summary>
    /// <param name="type">"ManagedEntity" or any of it's subclasses</param>
    /// <param name="name"></param>
    /// <returns></returns>
    private Vmware.ManagedObjectReference getManagedObject(String type, String name)
    {
      // Asks only for the name property of the given type, so each ObjectContent carries at most
      // that one property in propSet.
      string[][] infos = new string[][] { 
          
          new string[] { type, "name" }
      };

      Vmware.ObjectContent[] contentTree = getContentsTree(infos);
      // Either no objects of this type exist, or info was empty.
      if ((contentTree == null) || (contentTree.Length == 0))
      {
        return null;
      }

      for (int oc = 0; oc < contentTree.Length; ++oc)
      {
        Vmware.ObjectContent content = contentTree[oc];
        Vmware.ManagedObjectReference me = content.obj;
        Vmware.DynamicProperty[] dp = content.propSet;
        // A null type skips the type check. Otherwise typeMatches lets a supertype such as
        // ManagedEntity match any subtype the server returns.
        if ((type == null) ||
                ((type != null) && typeMatches(type, me.type)))
        {
          // dp[0] is the name, because it is the only property requested. The comparison is
          // case-sensitive and the first matching object wins, so with two VMs of the same name
          // the one the server lists first is returned.
          if ((dp.Length > 0) && (dp[0].val != null) &&
                  String.Compare((string)dp[0].val, name) == 0)
          {
            return me;
          }
        }
      }
      // No object of a matching type has exactly this name.
      return null;
    }

    /// <summary>
    /// Returns the first HostSystem the property collector reports and ignores names, so with
    /// several hosts the server's result order decides which one is used. ControlVMs passes it as
    /// the host when powering a VM on.
    /// </summary>
    private Vmware.ManagedObjectReference getHostManagedObject()
    {
      string[][] infos = new string[][] { 
          
          new string[] { "HostSystem", "name" }
      };

      Vmware.ObjectContent[] contentTree = getContentsTree(infos);
      if ((contentTree == null) || (contentTree.Length == 0))
      {
        return null;
      }

      for (int oc = 0; oc < contentTree.Length; ++oc)
      {
        Vmware.ObjectContent content = contentTree[oc];
        Vmware.ManagedObjectReference me = content.obj;
        // The traversal can return objects of other types, so the type is checked before
        // returning.
        if (String.Compare(me.type, "HostSystem") == 0)
        {
          return me;
        }
      }

      return null;
    }

    /// <summary>
    /// Gets object properties from the managed object
    /// </summary>
    /// <param name="collector"></param>
    /// <param name="mobj"></param>
    /// <param name="properties"></param>
    /// <returns>
    ///  When the propertyspec does not include the "all" attribute
    /// then we get a objectfield back for each requested property in the
    /// objectcontent. When the propertyspec does include the "all" attrbute
    /// then we get a name value pair for each property in the object
    /// content.
    /// </returns>
    private Vmware.ObjectContent[] getObjectProperties(
            Vmware.ManagedObjectReference collector,
            Vmware.ManagedObjectReference mobj, string[] properties)
    {
      // No object means no query: null is returned, and the caller must handle it.
      if (mobj == null)
      {
        return null;
      }

      Vmware.ManagedObjectReference pc = collector;
      // A null collector falls back to the session's default property collector from
      // ServiceContent.
      if (pc == null)
      {
        pc = Content.propertyCollector;
      }

      Vmware.PropertyFilterSpec spec = new Vmware.PropertyFilterSpec();
      spec.propSet = new Vmware.PropertySpec[1];
      spec.propSet[0] = new Vmware.PropertySpec();
      {
        // A null or empty properties array means all properties of the object's type. allSpecified
        // must follow all, or the SOAP serializer does not send the flag.
        spec.propSet[0].all = (properties == null || properties.Length == 0);
        spec.propSet[0].allSpecified =
                spec.propSet[0].all;
        spec.propSet[0].type = mobj.type;
        spec.propSet[0].pathSet = properties;
      }
      spec.objectSet = new Vmware.ObjectSpec[1];
      spec.objectSet[0] = new Vmware.ObjectSpec();
      {
        // There is no selectSet, so only this one object is read and nothing is traversed.
        spec.objectSet[0].obj = mobj;
        spec.objectSet[0].skip = false;
      }

      return VmService.RetrieveProperties(pc,
              new Vmware.PropertyFilterSpec[] { spec });
    }

    /// <summary>
    /// Reads one property of one managed object and returns its raw value. Returns null when the
    /// object is null or the server sends no properties. Callers cast the result, as ControlVMs
    /// does with a task's info.
    /// </summary>
    private object getDynamicProperty(Vmware.ManagedObjectReference mor,
            String propertyName)
    {
      Vmware.ObjectContent[] objContent = getObjectProperties(null, mor, new string[] { propertyName });
      Object propertyValue = null;
      if (objContent != null)
      {
        // Only the first ObjectContent and its first property are read. That is enough, because
        // exactly one object and one property were requested.
        Vmware.DynamicProperty[] dynamicProperty = objContent[0].propSet;
        if (dynamicProperty != null)
        {
          propertyValue = dynamicProperty[0].val;
        }
      }
      return propertyValue;
    }

    /// <summary>
    /// build a table of props and array indexes so that we 
    /// can update the values of the changes as we get them
    /// from the waitForUpdates. 
    /// </summary>
    /// <param name="props"></param>
    /// <param name="vals"></param>
    /// <param name="propchg"></param>
    private void updateValues(string[] props, Object[] vals,
            Vmware.PropertyChange propchg)
    {
      // Matching is by substring, not by equality: a change named "info.state" matches the entry
      // "state" because LastIndexOf finds it at position 5. Every entry whose text appears in the
      // change name is updated, so one change can fill several slots.
      for (int findi = 0; findi < props.Length; findi++)
      {
        if (propchg.name.LastIndexOf(props[findi]) >= 0)
        {
          if (propchg.op == Vmware.PropertyChangeOp.remove)
          {
            // A removed property is recorded as an empty string, not as null.
            vals[findi] = "";
          }
          else
          {
            // For any other operation, the new value replaces whatever the slot held.
            vals[findi] = propchg.val;
          }
        }
      }
    }

    /// <summary>
    /// Wait for values, i.e. verify that the virtual machine is powered on
    /// </summary>
    /// <param name="objmor">Managed Object Reference (VM or task)</param>
    /// <param name="filterProps"></param>
    /// <param name="endWaitProps">property names ["info.state", "info.error"]</param>
    /// <param name="expectedVals"></param>
    /// <returns></returns>
    private Object[] waitForValues(
            Vmware.ManagedObjectReference objmor,
            string[] filterProps,
            string[] endWaitProps,
            Object[][] expectedVals)
    {
      // version string is initially null
      string version = string.Empty;
      // endVals tracks the properties that decide when to stop, and filterVals the ones returned
      // to the caller. Both are indexed like their name arrays and filled by updateValues.
      Object[] endVals = new Object[endWaitProps.Length];
      Object[] filterVals = new Object[filterProps.Length];

      Vmware.PropertyFilterSpec spec = new Vmware.PropertyFilterSpec();
      spec.objectSet = new Vmware.ObjectSpec[1];
      {
        spec.objectSet[0] = new Vmware.ObjectSpec();
        spec.objectSet[0].obj = objmor;
      }

      spec.propSet = new Vmware.PropertySpec[1];
      {
        spec.propSet[0] = new Vmware.PropertySpec();
        // The filter watches only the filterProps paths, so endWaitProps can match only through
        // the substring test in updateValues. In ControlVMs, filterProps are "info.state" and
        // "info.error" and endWaitProps is "state", which matches "info.state".
        spec.propSet[0].pathSet = filterProps;
        spec.propSet[0].type = objmor.type;
      }

      spec.objectSet[0].selectSet = null;
      spec.objectSet[0].skip = false;
      spec.objectSet[0].skipSpecified = true;

      // CreateFilter registers the spec with the property collector. The last argument asks for
      // partial updates, so only changed properties come back. The filter stays on the server
      // until DestroyPropertyFilter below.
      Vmware.ManagedObjectReference filterSpecRef = VmService.CreateFilter(
              Content.propertyCollector, spec, true);

      bool reached = false;
      Vmware.UpdateSet updateset = null;
      Vmware.PropertyFilterUpdate[] filtupary = null;
      Vmware.PropertyFilterUpdate filtup = null;
      Vmware.ObjectUpdate[] objupary = null;
      Vmware.ObjectUpdate objup = null;
      Vmware.PropertyChange propchg = null;

      // Each WaitForUpdates call blocks until something changes after the given version. The first
      // call, with an empty version, returns the current values; storing updateset.version makes
      // the next call wait only for newer changes. There is no time limit: the loop ends only when
      // an expected value is seen or a call throws.
      while (!reached)
      {
        updateset = VmService.WaitForUpdates(
                Content.propertyCollector, version);
        version = updateset.version;

        // Make this code more general purpose when PropCol changes later.
        if (updateset != null && updateset.filterSet != null)
        {
          filtupary = updateset.filterSet;
          filtup = null;
          for (int fi = 0; fi < filtupary.Length; fi++)
          {
            filtup = filtupary[fi];
            objupary = filtup.objectSet;
            objup = null;

            for (int oi = 0; oi < objupary.Length; oi++)
            {
              objup = objupary[oi];
              // Updates of all three kinds carry a changeSet, which is applied here; updates of
              // any other kind are ignored.
              if (objup.kind ==
                      Vmware.ObjectUpdateKind.enter ||
                      objup.kind ==
                       Vmware.ObjectUpdateKind.leave ||
                      objup.kind ==
                       Vmware.ObjectUpdateKind.modify)
              {
                foreach (Vmware.PropertyChange currentChange in objup.changeSet)
                {
                  propchg = currentChange;
                  // Each change is offered to both tables, so a single change can update a stop
                  // condition and a returned value at the same time.
                  updateValues(endWaitProps, endVals, propchg);
                  updateValues(filterProps, filterVals, propchg);
                }
              }
            }
          }

          Object expctdval = null;

          // For each stop property, every accepted value is compared with the latest value, and
          // any single match ends the wait. Example: expectedVals {{success, error}} stops as soon
          // as endVals[0] equals TaskInfoState.success or TaskInfoState.error, while queued or
          // running keeps the loop waiting.
          reached = false;

          // Check if the expected values have been reached and exit the loop if done.
          // Also exit the WaitForUpdates loop if this is the case.
          for (int chgi = 0; chgi < endVals.Length && !reached; chgi++)
          {
            for (int vali = 0; vali < expectedVals[chgi].Length && !reached;
                    vali++)
            {
              // expectedVals needs at least one row per endWaitProps entry, and each expected
              // value must be non-null because Equals is called on it. endVals entries can still
              // be null before the first matching change arrives.
              expctdval = expectedVals[chgi][vali];
              reached = expctdval.Equals(endVals[chgi]) ? true : reached;
            }
          }
        }
      }
      // Destroy the filter when we are done.
      VmService.DestroyPropertyFilter(filterSpecRef);

      // Returns the filter values, not the stop values; ControlVMs reads the task state from index
      // 0.
      return filterVals;
    }

    #endregion

    #region Exposed methods
    // The exposed methods are what is used from the outside world

    #region Control-methods

    public void ControlVMs(string vmName, string action)
    {
      // Finds the VM by its exact name, starts the requested power or guest operation, and writes
      // the outcome inside one vm element; every exit path closes that element. Action names are
      // matched ignoring case.
      WriteTimeStamp("START Control()");
      Writer.WriteStartElement("vm");

      // doesn't really add anything since the id is in the path
      // we're reporting back anyway
      Writer.WriteElementString("vmname", vmName);

      Vmware.ManagedObjectReference vmMor = null;
      Vmware.ManagedObjectReference taskMor = null;
      // Guest operations return no task, so they clear this flag and report success as soon as the
      // request call returns.
      bool waitForTask = true;

      try
      {
        vmMor = getManagedObject("VirtualMachine", vmName);

        // getManagedObject returns null for an unknown name or when the inventory has no VMs. The
        // vm element is closed before returning.
        if (vmMor == null)
        {
          Writer.WriteElementString("error", "Could not find the virtual machines: '" + vmName + "'.");
          Writer.WriteEndElement();
          return;
        }

        if ("on".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          // Powering on needs a host, and the first HostSystem found is used, whichever host the
          // VM belongs to.
          Vmware.ManagedObjectReference host = getHostManagedObject();
          if (host == null)
          {
            Writer.WriteElementString("error", "Could not find the host.");
            Writer.WriteEndElement();
            return;
          }
          taskMor = VmService.PowerOnVM_Task(vmMor, host);
        }
        else if ("off".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          // Power off, reset and suspend each return a task reference, which is waited on below.
          taskMor = VmService.PowerOffVM_Task(vmMor);
        }
        else if ("reset".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          taskMor = VmService.ResetVM_Task(vmMor);
        }
        else if ("suspend".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          taskMor = VmService.SuspendVM_Task(vmMor);
        }
        else if ("guest-reboot".Equals(action, StringComparison.OrdinalIgnoreCase))
        { 
            // Guest reboot, shutdown and standby only request the operation inside the guest. Code
            // 0 then means the request call returned, not that the guest has finished.
            waitForTask = false;
            VmService.RebootGuest(vmMor);
        }
        else if ("guest-shutdown".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          VmService.ShutdownGuest(vmMor);
          waitForTask = false;
        }
        else if ("guest-standby".Equals(action, StringComparison.OrdinalIgnoreCase))
        {
          VmService.StandbyGuest(vmMor);
          waitForTask = false;
        }
        else
        {
          // Any other action, including null or empty, is rejected without calling the server.
          Writer.WriteElementString("error", "Unknown action: " + action);
          Writer.WriteEndElement();
          return;
        }

        if (!waitForTask)
        {
          Writer.WriteElementString("code", "0");
        }
        else if (taskMor != null)
        {
          string[] infoPaths = new string[] { "info.state", "info.error" };

          string[] filterAttributes = new string[] {"state"};
          // Blocks until the task's info.state becomes success or error. resultVals then holds the
          // latest info.state and info.error values, in that order.
          Object[] resultVals = waitForValues(
                  taskMor, infoPaths,
                  filterAttributes,
                  new Object[][] { new Object[] {
                      Vmware.TaskInfoState.success,
                      Vmware.TaskInfoState.error }
                  });

          // Index 0 is info.state. Any other value than success, which here can only be error,
          // leads to reading the full task info.
          if (resultVals[0].Equals(Vmware.TaskInfoState.success))
          {
            Writer.WriteElementString("code", "0");
          }
          else
          {
            // The fault is read again from the task's info property rather than taken from
            // resultVals.
            Vmware.TaskInfo taskinfo = (Vmware.TaskInfo)getDynamicProperty(taskMor, "info");
            Vmware.LocalizedMethodFault fault = taskinfo.error;
            // An error state without a fault writes nothing, so the vm element then has neither a
            // code nor an error.
            if (fault != null)
            {
              Writer.WriteElementString("error", "Task failed to complete.  Fault: " + fault.fault.ToString() + ". Message: " + fault.localizedMessage);
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any exception from the lookup, the operation or the wait is written as an error, and the
        // vm element is still closed.
        Writer.WriteElementString("error", "Error: " + e.Message);
        Writer.WriteEndElement();
        WriteTimeStamp("END Control()");
        return;
      }

      // Normal exit: closes the vm element opened at the start.
      Writer.WriteEndElement();
      WriteTimeStamp("END Control()");
    }

    /// <summary>
    /// Connect to the web service 
    /// </summary>
    /// <param name="Address"></param>
    /// <param name="Username"></param>
    /// <param name="Password"></param>
    /// <returns></returns>
    public bool Connect(string Address, string Username, string Password)
    {
      WriteTimeStamp("START Connect()");
      // Address is the host name, make it into a proper SDK address
      string connectTo = Address;
      // Example: "host01" becomes "host01/sdk", and "host01/" also becomes "host01/sdk"; a slash
      // is added only when the address does not already end with one.
      if (connectTo.LastIndexOf("/") != connectTo.Length - 1)
      {
        connectTo += "/";
      }
      connectTo += "sdk";

      // Echoes the target address and the user name; the password is not written.
      Writer.WriteElementString("connectto", connectTo);
      Writer.WriteElementString("username", Username);
      Writer.WriteWhitespace("\r\n");

      try
      {
        // Build connection
        VmService = new Vmware.VimService();
        VmService.Url = connectTo;
        // The cookie container keeps the session cookie set by Login, so later calls on this
        // VimService run in that logged-in session.
        VmService.CookieContainer = new System.Net.CookieContainer();
        // ServiceContent holds the references to the property collector, root folder, session
        // manager and performance manager that every other method uses.
        Content = VmService.RetrieveServiceContent(ServiceRef);
        // Without a session manager no login is attempted, CurrentSession stays null, and
        // Disconnect then skips Logout.
        if (Content.sessionManager != null)
        {
          CurrentSession = VmService.Login(
                  Content.sessionManager, Username,
                  Password, null);
        }

        WriteTimeStamp("END Connect()");
        return true;
      }
      catch (Exception e)
      {
        // Any failure returns false. The query methods must not be called afterwards, because
        // Content may be null.
        Writer.WriteElementString("error", "Error connecting to webservice: " + e.Message);
        WriteTimeStamp("END Connect() - error");
        return false;
      }
    }
    #endregion

    #region Methods for BuildPropertySpecArray and getContentsTree

    /// <summary>
    /// Build Vmware.SelectionSpec[]
    /// </summary>
    /// <returns></returns>
    private Vmware.SelectionSpec[] buildFullTraversal()
    {

      // Recurse through all ResourcePools (rpToVm)
      Vmware.TraversalSpec rpToVm = new Vmware.TraversalSpec();
      // rpToVm has no selectSet, so the walk ends at the VMs of a resource pool.
      rpToVm.name = "rpToVm";
      rpToVm.type = "ResourcePool";
      rpToVm.path = "vm";
      rpToVm.skip = false;
      rpToVm.skipSpecified = true;

      // Recurse through all ResourcePools (rpToRp)
      Vmware.TraversalSpec rpToRp = new Vmware.TraversalSpec();
      rpToRp.name = "rpToRp";
      rpToRp.type = "ResourcePool";
      rpToRp.path = "resourcePool";
      rpToRp.skip = false;
      rpToRp.skipSpecified = true;
      // A plain SelectionSpec that carries only a name refers to the traversal spec with that name
      // elsewhere in the set. rpToRp points to itself, which lets the server follow nested
      // resource pools to any depth, and to rpToVm to collect their VMs.
      rpToRp.selectSet = new Vmware.SelectionSpec[2];
      {
        rpToRp.selectSet[0] = new Vmware.SelectionSpec();
        rpToRp.selectSet[0].name = "rpToRp";
        rpToRp.selectSet[1] = new Vmware.SelectionSpec();
        rpToRp.selectSet[1].name = "rpToVm";
      }

      // Traversal through ResourcePool branch (crToRp)
      Vmware.TraversalSpec crToRp = new Vmware.TraversalSpec();
      crToRp.name = "crToRp";
      crToRp.type = "ComputeResource";
      crToRp.path = "resourcePool";
      crToRp.skip = false;
      crToRp.skipSpecified = true;
      // Goes from a compute resource into its resource pool, then continues through the same two
      // named specs.
      crToRp.selectSet = new Vmware.SelectionSpec[2];
      {
        crToRp.selectSet[0] = new Vmware.SelectionSpec();
        crToRp.selectSet[0].name = "rpToRp";
        crToRp.selectSet[1] = new Vmware.SelectionSpec();
        crToRp.selectSet[1].name = "rpToVm";
      }

      // Traversal through host branch (crToH)
      Vmware.TraversalSpec crToH = new Vmware.TraversalSpec();
      crToH.name = "crToH";
      crToH.type = "ComputeResource";
      // Has no selectSet, so the walk ends at the hosts of a compute resource.
      crToH.path = "host";
      crToH.skip = false;
      crToH.skipSpecified = true;

      // Traversal through hostFolder branch
      Vmware.TraversalSpec dcToHf = new Vmware.TraversalSpec();
      dcToHf.name = "dcToHf";
      dcToHf.type = "Datacenter";
      dcToHf.path = "hostFolder";
      dcToHf.skip = false;
      // A datacenter's host folder leads back into visitFolders, which is how the walk continues
      // into that folder tree.
      dcToHf.selectSet = new Vmware.SelectionSpec[1];
      dcToHf.selectSet[0] = new Vmware.SelectionSpec();
      dcToHf.selectSet[0].name = "visitFolders";

      // Traversal through vmFolder branch
      Vmware.TraversalSpec dcToVmf = new Vmware.TraversalSpec();
      dcToVmf.name = "dcToVmf";
      dcToVmf.type = "Datacenter";
      dcToVmf.path = "vmFolder";
      dcToVmf.skip = false;
      dcToVmf.skipSpecified = true;
      dcToVmf.selectSet = new Vmware.SelectionSpec[1];
      dcToVmf.selectSet[0] = new Vmware.SelectionSpec();
      dcToVmf.selectSet[0].name = "visitFolders";

      // Traversal through vmFolder branch
      Vmware.TraversalSpec HToVm = new Vmware.TraversalSpec();
      HToVm.name = "HToVm";
      HToVm.type = "HostSystem";
      HToVm.path = "vm";
      HToVm.skip = false;
      HToVm.skipSpecified = true;
      // Goes from a host to its VMs and then hands over to visitFolders, which applies only to
      // Folder objects.
      HToVm.selectSet = new Vmware.SelectionSpec[1];
      HToVm.selectSet[0] = new Vmware.SelectionSpec();
      HToVm.selectSet[0].name = "visitFolders";

      // Recurse through all Hosts (Always recursive)
      Vmware.TraversalSpec visitFolders = new Vmware.TraversalSpec();
      visitFolders.name = "visitFolders";
      visitFolders.type = "Folder";
      visitFolders.path = "childEntity";
      visitFolders.skip = false;
      visitFolders.skipSpecified = true;
      // visitFolders is the hub. From a folder's children it can recurse into subfolders or branch
      // into datacenters, compute resources, hosts and resource pools. Its seven references are
      // resolved by name against the array returned below.
      visitFolders.selectSet = new Vmware.SelectionSpec[7];
      visitFolders.selectSet[0] = new Vmware.SelectionSpec();
      visitFolders.selectSet[0].name = "visitFolders";
      visitFolders.selectSet[1] = new Vmware.SelectionSpec();
      visitFolders.selectSet[1].name = "dcToHf";
      visitFolders.selectSet[2] = new Vmware.SelectionSpec();
      visitFolders.selectSet[2].name = "dcToVmf";
      visitFolders.selectSet[3] = new Vmware.SelectionSpec();
      visitFolders.selectSet[3].name = "crToH";
      visitFolders.selectSet[4] = new Vmware.SelectionSpec();
      visitFolders.selectSet[4].name = "crToRp";
      visitFolders.selectSet[5] = new Vmware.SelectionSpec();
      visitFolders.selectSet[5].name = "HToVm";
      visitFolders.selectSet[6] = new Vmware.SelectionSpec();
      visitFolders.selectSet[6].name = "rpToVm";

      // All eight specs go into the returned set, so every name used above can be resolved.
      // getContentsTree puts the whole set on the root object's selectSet.
      Vmware.SelectionSpec[] resultSpecs =
      {
              visitFolders, dcToVmf, dcToHf,
              crToH, crToRp, rpToRp, HToVm, rpToVm
              };

      return resultSpecs;
    }

    /// <summary>
    /// Builds one nested traversal tree, rooted at the Folder spec named traverseChild. The tree
    /// reaches datacenters and their host, VM and datastore branches, compute resources and
    /// clusters, and their hosts and datastores. The three host methods each pass it as the only
    /// selection spec on the root folder.
    /// </summary>
    private Vmware.TraversalSpec BuildTraversalSpecForDatacenter()
    {
      // The leaf specs here have no names; they are embedded directly in the selectSet below
      // instead of being referenced by name.
      Vmware.TraversalSpec hostTraversalSpec = new Vmware.TraversalSpec();
      hostTraversalSpec.type = "ComputeResource";
      hostTraversalSpec.skip = false;
      hostTraversalSpec.path = "host";

      Vmware.TraversalSpec datastoreTraversalSpec = new Vmware.TraversalSpec();
      datastoreTraversalSpec.type = "ComputeResource";
      datastoreTraversalSpec.skip = false;
      datastoreTraversalSpec.path = "datastore";

      // Clusters get their own host and datastore specs, alongside the ComputeResource ones.
      Vmware.TraversalSpec hostTraversalSpecCluster = new Vmware.TraversalSpec();
      hostTraversalSpecCluster.type = "ClusterComputeResource";
      hostTraversalSpecCluster.skip = false;
      hostTraversalSpecCluster.path = "host";

      Vmware.TraversalSpec datastoreTraversalSpecCluster = new Vmware.TraversalSpec();
      datastoreTraversalSpecCluster.type = "ClusterComputeResource";
      datastoreTraversalSpecCluster.skip = false;
      datastoreTraversalSpecCluster.path = "datastore";

      Vmware.TraversalSpec hostFoldersTraversalSpec = new Vmware.TraversalSpec();
      hostFoldersTraversalSpec.type = "Datacenter";
      hostFoldersTraversalSpec.skip = false;
      hostFoldersTraversalSpec.path = "hostFolder";
      // Each datacenter branch refers back to traverseChild by name, so folders below a datacenter
      // are walked by the same recursive spec.
      hostFoldersTraversalSpec.selectSet = new Vmware.SelectionSpec[1];
      hostFoldersTraversalSpec.selectSet[0] = new Vmware.SelectionSpec();
      hostFoldersTraversalSpec.selectSet[0].name = "traverseChild";

      Vmware.TraversalSpec vmFoldersTraversalSpec = new Vmware.TraversalSpec();
      vmFoldersTraversalSpec.type = "Datacenter";
      vmFoldersTraversalSpec.skip = false;
      vmFoldersTraversalSpec.path = "vmFolder";
      vmFoldersTraversalSpec.selectSet = new Vmware.SelectionSpec[1];
      vmFoldersTraversalSpec.selectSet[0] = new Vmware.SelectionSpec();
      vmFoldersTraversalSpec.selectSet[0].name = "traverseChild";

      Vmware.TraversalSpec datastoreFolderTraversalSpec = new Vmware.TraversalSpec();
      datastoreFolderTraversalSpec.type = "Datacenter";
      datastoreFolderTraversalSpec.skip = false;
      datastoreFolderTraversalSpec.path = "datastore";
      datastoreFolderTraversalSpec.selectSet = new Vmware.SelectionSpec[1];
      datastoreFolderTraversalSpec.selectSet[0] = new Vmware.SelectionSpec();
      datastoreFolderTraversalSpec.selectSet[0].name = "traverseChild";

      Vmware.TraversalSpec traversalSpec = new Vmware.TraversalSpec();
      traversalSpec.type = "Folder";
      traversalSpec.skip = false;
      traversalSpec.path = "childEntity";
      // Only this spec is named, because it is the only one referenced by name. selectSet[0]
      // reuses that name to recurse into nested folders.
      traversalSpec.name = "traverseChild";
      traversalSpec.selectSet = new Vmware.SelectionSpec[8];
      traversalSpec.selectSet[0] = new Vmware.SelectionSpec();
      traversalSpec.selectSet[0].name = traversalSpec.name;
      traversalSpec.selectSet[1] = vmFoldersTraversalSpec;
      traversalSpec.selectSet[2] = hostFoldersTraversalSpec;
      traversalSpec.selectSet[3] = datastoreFolderTraversalSpec;
      traversalSpec.selectSet[4] = hostTraversalSpec;
      traversalSpec.selectSet[5] = hostTraversalSpecCluster;
      traversalSpec.selectSet[6] = datastoreTraversalSpec;
      traversalSpec.selectSet[7] = datastoreTraversalSpecCluster;

      return traversalSpec;

    }

    /// <summary>
    /// Builds the same walk as buildFullTraversal, but as a single tree rooted at visitFolders with
    /// the other specs embedded, so it can be passed as one selection spec. GetVMs uses it to reach
    /// VMs under folders, hosts and resource pools.
    /// </summary>
    private Vmware.TraversalSpec BuildTraversalSpecForVms()
    {
      Vmware.TraversalSpec rpToRp = new Vmware.TraversalSpec(); // Recurse through all ResourcePools
      rpToRp.type = "ResourcePool";
      rpToRp.path = "resourcePool";
      rpToRp.skip = false;
      rpToRp.name = "rpToRp";
      rpToRp.selectSet = new Vmware.SelectionSpec[2];
      {
        rpToRp.selectSet[0] = new Vmware.SelectionSpec();
        rpToRp.selectSet[0].name = "rpToRp";
        rpToRp.selectSet[1] = new Vmware.SelectionSpec();
        rpToRp.selectSet[1].name = "rpToVm";
      }
      Vmware.TraversalSpec rpToVm = new Vmware.TraversalSpec(); // Recurse through all ResourcePools
      rpToVm.type = "ResourcePool";
      rpToVm.path = "vm";
      rpToVm.skip = false;
      rpToVm.name = "rpToVm";
      // An empty selectSet makes rpToVm a leaf.
      rpToVm.selectSet = new Vmware.SelectionSpec[0];

      Vmware.TraversalSpec crToRp = new Vmware.TraversalSpec(); // Traversal through ResourcePool branch
      crToRp.type = "ComputeResource";
      crToRp.path = "resourcePool";
      crToRp.skip = false;
      crToRp.name = "crToRp";
      // crToRp embeds rpToRp directly and refers to rpToVm by name. That name resolves because
      // rpToVm is embedded in visitFolders below.
      crToRp.selectSet = new Vmware.SelectionSpec[] { rpToRp, new Vmware.SelectionSpec() };
      crToRp.selectSet[1].name = "rpToVm";

      Vmware.TraversalSpec crToH = new Vmware.TraversalSpec();
      crToH.type = "ComputeResource";
      crToH.path = "host";
      crToH.skip = false;
      crToH.name = "crToH";
      crToH.selectSet = new Vmware.SelectionSpec[0];

      Vmware.TraversalSpec dcToHf = new Vmware.TraversalSpec();
      dcToHf.type = "Datacenter";
      dcToHf.path = "hostFolder";
      dcToHf.skip = false;
      dcToHf.name = "dcToHf";
      dcToHf.selectSet = new Vmware.SelectionSpec[1];
      dcToHf.selectSet[0] = new Vmware.SelectionSpec();
      dcToHf.selectSet[0].name = "visitFolders";

      Vmware.TraversalSpec dcToVmf = new Vmware.TraversalSpec();
      dcToVmf.type = "Datacenter";
      dcToVmf.path = "vmFolder";
      dcToVmf.skip = false;
      dcToVmf.name = "dcToVmf";
      dcToVmf.selectSet = new Vmware.SelectionSpec[1];
      dcToVmf.selectSet[0] = new Vmware.SelectionSpec();
      dcToVmf.selectSet[0].name = "visitFolders";

      Vmware.TraversalSpec HToVm = new Vmware.TraversalSpec();
      HToVm.type = "HostSystem";
      HToVm.path = "vm";
      HToVm.skip = false;
      HToVm.name = "HToVm";
      HToVm.selectSet = new Vmware.SelectionSpec[1];
      HToVm.selectSet[0] = new Vmware.SelectionSpec();
      HToVm.selectSet[0].name = "visitFolders";

      Vmware.TraversalSpec visitFolders = new Vmware.TraversalSpec();
      { // Recurse through all Hosts
        visitFolders.type = "Folder";
        visitFolders.path = "childEntity";
        visitFolders.skip = false;
        visitFolders.name = "visitFolders";
        // Index 0 is a by-name reference to visitFolders itself, set on the next line, which lets
        // folder recursion go to any depth.
        visitFolders.selectSet = new Vmware.SelectionSpec[] { new Vmware.SelectionSpec(), dcToHf, dcToVmf, crToH, crToRp, HToVm, rpToVm };
        visitFolders.selectSet[0].name = "visitFolders";
      }
      return visitFolders;
    }
    #endregion

    #region Methods for retrieving metrics and ovrall host-stats

    /// <summary>
    /// Finds every HostSystem under the root folder and writes a metrics block for each one through
    /// EnumerateStats. Exceptions from the property query are not caught here, nor in
    /// GatherHostInfo.
    /// </summary>
    private void GetHostStats()
    {
      WriteTimeStamp("START GetHostStats()");
      Vmware.ManagedObjectReference collector = Content.propertyCollector;
      Vmware.ManagedObjectReference root = Content.rootFolder;
      Vmware.TraversalSpec tSpec = BuildTraversalSpecForDatacenter();
      Vmware.ManagedObjectReference PerfManager = Content.perfManager;

      Vmware.PropertySpec pSpec = new Vmware.PropertySpec();
      pSpec.pathSet = new String[] { 
          "name", 
          "config", 
          "configManager"
      };
      pSpec.type = "HostSystem";
      // all is true, so every property of each host is requested along with the listed paths.
      pSpec.all = true;
      pSpec.allSpecified = true;
      Vmware.PropertySpec[] pSpecs = { pSpec };

      Vmware.PropertyFilterSpec fSpec = new Vmware.PropertyFilterSpec();
      fSpec.propSet = pSpecs;
      fSpec.objectSet = new Vmware.ObjectSpec[] { new Vmware.ObjectSpec() };
      fSpec.objectSet[0].obj = root;
      fSpec.objectSet[0].skip = false;
      fSpec.objectSet[0].selectSet = new Vmware.SelectionSpec[] { 
          tSpec };

      Vmware.ObjectContent[] results =
              VmService.RetrieveProperties(collector,
              new Vmware.PropertyFilterSpec[] { fSpec });
      if (results == null)
      {
        WriteTimeStamp("END GetHostStats() - no values");
        return;
      }

      foreach (Vmware.ObjectContent oc in results)
      {
        // The type check ignores case; objects of other types returned by the traversal are
        // skipped.
        if (String.Compare(oc.obj.type, "HostSystem", true) == 0)
        {
          EnumerateStats(PerfManager, oc.obj);
        }
      }
      WriteTimeStamp("END GetHostStats()");
    }


    /// <summary>
    /// Writes one host element containing hardware and product details for each HostSystem found,
    /// followed by the datastore list and the per-host metrics. Needs a successful Connect first.
    /// </summary>
    public void GatherHostInfo()
    {
      WriteTimeStamp("START GatherHostInfo()");
      Writer.WriteStartElement("host");
      Vmware.ManagedObjectReference collector = Content.propertyCollector;
      Vmware.ManagedObjectReference root = Content.rootFolder;
      Vmware.TraversalSpec tSpec = BuildTraversalSpecForDatacenter();

      Vmware.PropertySpec pSpec = new Vmware.PropertySpec();
      pSpec.pathSet = new String[] { 
          "name", 
          "config", 
          "configManager"
      };
      pSpec.type = "HostSystem";
      pSpec.all = true;
      pSpec.allSpecified = true;
      Vmware.PropertySpec[] pSpecs = { pSpec };

      Vmware.PropertyFilterSpec fSpec = new Vmware.PropertyFilterSpec();
      fSpec.propSet = pSpecs;
      fSpec.objectSet = new Vmware.ObjectSpec[] { new Vmware.ObjectSpec() };
      fSpec.objectSet[0].obj = root;
      fSpec.objectSet[0].skip = false;
      fSpec.objectSet[0].selectSet = new Vmware.SelectionSpec[] { 
          tSpec };

      Vmware.ObjectContent[] results =
              VmService.RetrieveProperties(collector,
              new Vmware.PropertyFilterSpec[] { fSpec });

      // A null result still closes the host element, so the output stays well formed.
      if (results == null)
      {
        Writer.WriteEndElement();
        WriteTimeStamp("END GatherHostInfo() - no properties");
        return;
      }

      foreach (Vmware.ObjectContent oc in results)
      {
        if (String.Compare(oc.obj.type, "HostSystem", true) == 0 && oc.propSet != null)
        {
          foreach (Vmware.DynamicProperty dp in oc.propSet)
          {
            // The hardware property comes back because all is true, even though it is not in
            // pathSet.
            if (String.Compare(dp.name, "hardware", true) == 0)
            {
              Vmware.HostHardwareInfo hwInfo = dp.val as Vmware.HostHardwareInfo;
              if (hwInfo != null)
              {
                Writer.WriteStartElement("hostconfig");
                Writer.WriteElementString("memory", hwInfo.memorySize.ToString());
                // Writes the memory size and the CPU core count exactly as the server reports
                // them.
                Writer.WriteElementString("cpus", hwInfo.cpuInfo.numCpuCores.ToString());
                Writer.WriteEndElement();
              }
            }
            else if (String.Compare(dp.name, "config", true) == 0)
            {
              // The as cast means a value of another type does not throw; a null cfgInfo writes
              // nothing.
              Vmware.HostConfigInfo cfgInfo = dp.val as Vmware.HostConfigInfo;
              if (cfgInfo != null)
              {
                Writer.WriteStartElement("productinfo");
                Writer.WriteElementString("apitype", cfgInfo.product.apiType);
                Writer.WriteElementString("apiversion", cfgInfo.product.apiVersion);
                Writer.WriteElementString("build", cfgInfo.product.build);
                Writer.WriteElementString("fullname", cfgInfo.product.fullName);
                Writer.WriteElementString("localebuild", cfgInfo.product.localeBuild);
                Writer.WriteElementString("localeversion", cfgInfo.product.localeVersion);
                Writer.WriteElementString("name", cfgInfo.product.name);
                Writer.WriteElementString("ostype", cfgInfo.product.osType);
                Writer.WriteElementString("productlineid", cfgInfo.product.productLineId);
                Writer.WriteElementString("vendor", cfgInfo.product.vendor);
                Writer.WriteElementString("version", cfgInfo.product.version);
                Writer.WriteEndElement();
              }
            }
          }
        }
      }

      // Both calls write while the host element is still open, so the datastores and metrics
      // become children of host.
      GatherHostDatastoreInfo();
      GetHostStats();

      Writer.WriteEndElement();
      WriteTimeStamp("END GatherHostInfo()");
    }                             

    private void GatherHostDatastoreInfo()
    {
      WriteTimeStamp("START GatherHostDatastoreInfo()");
      Vmware.ManagedObjectReference collector = Content.propertyCollector;
      Vmware.ManagedObjectReference root = Content.rootFolder;
      Vmware.TraversalSpec tSpec = BuildTraversalSpecForDatacenter();

      Vmware.PropertySpec pSpec = new Vmware.PropertySpec();
      // Two specs request all properties of every ManagedEntity and of every Datastore; only
      // Datastore objects are written below.
      pSpec.type = "ManagedEntity";
      pSpec.all = true;
      pSpec.allSpecified = true;

      Vmware.PropertySpec pSpec2 = new Vmware.PropertySpec();
      pSpec2.type = "Datastore";
      pSpec2.all = true;
      pSpec2.allSpecified = true;

      Vmware.PropertySpec[] pSpecs = { pSpec, pSpec2 };

      Vmware.PropertyFilterSpec fSpec = new Vmware.PropertyFilterSpec();
      fSpec.propSet = pSpecs;
      fSpec.objectSet = new Vmware.ObjectSpec[] { new Vmware.ObjectSpec() };
      fSpec.objectSet[0].obj = root;
      fSpec.objectSet[0].skip = false;
      fSpec.objectSet[0].selectSet = new Vmware.SelectionSpec[] { 
          tSpec };

      Vmware.ObjectContent[] results =
              VmService.RetrieveProperties(collector,
              new Vmware.PropertyFilterSpec[] { fSpec });

      if (results == null)
      {
        WriteTimeStamp("END GatherHostDatastoreInfo() - no properties");
        return;
      }

      // A non-null result always produces a datastores element, even an empty one; a null result
      // produces none.
      Writer.WriteStartElement("datastores");
      foreach (Vmware.ObjectContent oc in results)
      {
        // The type is compared ignoring case, so "Datastore" matches "datastore".
        if (oc.propSet != null && String.Compare(oc.obj.type, "datastore", true) == 0)
        {
          Writer.WriteStartElement("datastore");
          foreach (Vmware.DynamicProperty dp in oc.propSet)
          {
            if (String.Compare(dp.name, "name", true) == 0)
            {
              // A name can be written twice per datastore: once from the name property and once
              // from the summary.
              Writer.WriteElementString("name", dp.val.ToString());
            }
            if (String.Compare(dp.name, "summary", true) == 0)
            {
              Vmware.DatastoreSummary dsummary = (Vmware.DatastoreSummary)dp.val;
              // Capacity and free space are written as the server's raw numbers.
              Writer.WriteElementString("capacity", dsummary.capacity.ToString());
              Writer.WriteElementString("freespace", dsummary.freeSpace.ToString());
              Writer.WriteElementString("url", dsummary.url);
              Writer.WriteElementString("name", dsummary.name);
            }
          }
          Writer.WriteEndElement();
        }
      }
      Writer.WriteEndElement();
      WriteTimeStamp("END GatherHostDatastoreInfo()");
    }


    /// <summary>
    /// List all VMs and their properties
    /// </summary>
    public void EnumerateVMsAndStats()
    {
      WriteTimeStamp("START EnumerateVMsAndStats()");
      // Null covers both an inventory with no VMs and a failed query, in which case GetVMs has
      // already written an error. Either way no vms element is written.
      List<VM> vms = GetVMs();
      if (vms == null || vms.Count == 0)
      {
        WriteTimeStamp("END EnumerateVMsAndStats() - no vms");
        return;
      }
      Writer.WriteStartElement("vms");
      Vmware.ManagedObjectReference PerfManager = Content.perfManager;

      foreach (VM vm in vms)
      {
        Writer.WriteWhitespace("\r\n");
        Writer.WriteStartElement("vm");
        Writer.WriteElementString("name", vm.Name);

        Writer.WriteStartElement("guestconfig");
        Writer.WriteElementString("cpus", vm.Cpus.ToString());
        Writer.WriteElementString("memorymb", vm.MemoryMB.ToString());
        Writer.WriteEndElement();

        Writer.WriteElementString("guestos", vm.Guest);
        Writer.WriteElementString("snapshots", vm.SnapshotCount.ToString());

        // An empty list produces no wrapper element.
        if (vm.DataStores.Count > 0)
        {
          Writer.WriteStartElement("datastores");
          foreach (String datastore in vm.DataStores)
          {
            Writer.WriteElementString("datastore", datastore);
          }
          Writer.WriteEndElement();
        }

        if (vm.Disks.Count > 0)
        {
          Writer.WriteStartElement("disks");
          foreach (VM.Disk disk in vm.Disks)
          {
            Writer.WriteStartElement("disk");
            Writer.WriteElementString("id", disk.Id.ToString());
            Writer.WriteElementString("name", disk.Name);
            Writer.WriteElementString("capacitykb", disk.CapacityKB.ToString());
            Writer.WriteEndElement();
          }

          Writer.WriteEndElement();
        }

        if (vm.GuestDisks.Count > 0)
        {
          Writer.WriteStartElement("guestdisks");
          foreach (VM.GuestDisk disk in vm.GuestDisks)
          {
            Writer.WriteStartElement("disk");
            Writer.WriteElementString("pathname", disk.PathName);
            Writer.WriteElementString("capacity", disk.Capacity.ToString());
            Writer.WriteElementString("freespace", disk.Freespace.ToString());
            Writer.WriteEndElement();
          }

          Writer.WriteEndElement();
        }

        // Metrics are queried only for VMs flagged online, so an offline VM causes no performance
        // calls.
        if (vm.IsOnline)
        {
          Writer.WriteElementString("status", "online");
          EnumerateStats(PerfManager, vm.ManagedId);
        }
        else
        {
          Writer.WriteElementString("status", "offline");
        }

        Writer.WriteEndElement();
      }
      Writer.WriteEndElement();
      WriteTimeStamp("END EnumerateVMsAndStats()");
    }

    /// <summary>
    /// Gets all virtual machines
    /// </summary>
    /// <returns></returns>
    private List<VM> GetVMs()
    {
      WriteTimeStamp("START GetVMs()");
      Vmware.TraversalSpec tSpec = null;
      try
      {
        Vmware.ManagedObjectReference collector = Content.propertyCollector;
        Vmware.ManagedObjectReference root = Content.rootFolder;
        // The nested VM traversal lets the server reach VMs in folders, under hosts and in
        // resource pools, starting from the root folder.
        tSpec = BuildTraversalSpecForVms();

        Vmware.PropertySpec[] pSpecs = new Vmware.PropertySpec[1];
        pSpecs[0] = new Vmware.PropertySpec();
        // all is true, so every property of each VM comes back along with the listed paths.
        pSpecs[0].all = true;
        pSpecs[0].allSpecified = true;
        pSpecs[0].type = "VirtualMachine";
        pSpecs[0].pathSet = new String[]{
            "config.name",
            "config.uuid",
            "config.extraConfig",
            "config.hardware", 
            "guest.net"};

        Vmware.PropertyFilterSpec pFilterSpec = new Vmware.PropertyFilterSpec();
        pFilterSpec.propSet = pSpecs;
        pFilterSpec.objectSet = new Vmware.ObjectSpec[] { new Vmware.ObjectSpec() };
        pFilterSpec.objectSet[0].obj = root;
        pFilterSpec.objectSet[0].skip = false;
        pFilterSpec.objectSet[0].selectSet = new Vmware.SelectionSpec[] { tSpec };

        Vmware.ObjectContent[] results = VmService.RetrieveProperties(collector, new Vmware.PropertyFilterSpec[] { pFilterSpec });
        // A null return tells EnumerateVMsAndStats there is nothing to write.
        if (results == null || results.Length == 0)
        {
          WriteTimeStamp("END GetVMs() - no properties");
          return null;
        }

        // One VM entry per returned object, in the server's order.
        List<VM> returnValue = new List<VM>(results.Length);
        foreach (Vmware.ObjectContent oc in results)
        {
          WriteTimeStamp("START GetVMs() - LOOP ITERATION");
          returnValue.Add(VM.Get(oc));
          WriteTimeStamp("END GetVMs() - LOOP ITERATION");
        }
        WriteTimeStamp("END GetVMs()");

        return returnValue;
      }
      catch (Exception e)
      {
        // The error is written and turned into a null return, which the caller treats like an
        // empty inventory.
        Writer.WriteElementString("error", "Error getting the list of VMs: " + e.Message);
        return null;
      }
    }
    #endregion

    #region Helper methods for retrieving the metrics/performance-counters/stats

    /// <summary>
    /// Writes the list of stats to an XML document
    /// </summary>
    /// <param name="IntervalId"></param>
    /// <param name="Counters"></param>
    /// <param name="Values"></param>
    private void WriteStats(int IntervalId, Vmware.PerfCounterInfo[] Counters, Vmware.PerfEntityMetricBase[] Values)
    {
      WriteTimeStamp("START WriteStats()");
      // No values means no output beyond the timestamps.
      if (Values == null)
      {
        WriteTimeStamp("END WriteStats() - no values");
        return;
      }

      foreach (Vmware.PerfEntityMetricBase pemb in Values)
      {
        // Each entry is cast to the concrete entity and integer series types. Any other runtime
        // type throws InvalidCastException, which EnumerateStats catches.
        Vmware.PerfEntityMetric pem = (Vmware.PerfEntityMetric)pemb;
        Vmware.PerfMetricSeries[] pms = pem.value;
        if (pms != null)
        {
          foreach (Vmware.PerfMetricSeries pm in pms)
          {
            Vmware.PerfMetricIntSeries pmi = (Vmware.PerfMetricIntSeries)pm;
            long[] values = pmi.value;

            // Writes one metric element per sample. With maxSample 1 in GetCountersAndValues there
            // is normally one sample per series.
            for (int j = 0; j < values.Length; j++)
            {
              String instance = pmi.id.instance;
              long currentValue = values[j];
              int mKey = pmi.id.counterId;

              Writer.WriteWhitespace("\r\n");
              Writer.WriteStartElement("metric");

              // Counter metadata is looked up by counterId. When none is found, the sample is
              // still written, with group, name, rollup and unit set to unknown.
              Vmware.PerfCounterInfo counter = GetCounter(pmi.id, Counters);
              if (counter == null)
              {
                Writer.WriteElementString("group", "unknown");
                Writer.WriteElementString("name", "unknown");
                // The instance element is left out when the instance string is empty.
                if (pmi.id.instance.Length > 0)
                {
                  Writer.WriteElementString("instance", pmi.id.instance);
                }
                Writer.WriteElementString("rollup", "unknown");
                Writer.WriteElementString("unit", "unknown");
                Writer.WriteElementString("value", currentValue.ToString());
              }
              else
              {
                Writer.WriteElementString("group", counter.groupInfo.key);
                Writer.WriteElementString("name", counter.nameInfo.key);
                if (pmi.id.instance.Length > 0)
                {
                  Writer.WriteElementString("instance", pmi.id.instance);
                }
                Writer.WriteElementString("rollup", counter.rollupType.ToString());
                Writer.WriteElementString("unit", counter.unitInfo.key);
                Writer.WriteElementString("value", currentValue.ToString());
              }
              Writer.WriteEndElement();
            }
          }
        }
      }

      WriteTimeStamp("END WriteStats()");
    }


    /// <summary>
    /// Fetches the counter descriptions for the given metric ids, then their latest values, and
    /// returns true only when both come back non-empty. On failure the out message says which step
    /// failed, and the out arrays may be partly set.
    /// </summary>
    private bool GetCountersAndValues(int IntervalId, Vmware.ManagedObjectReference PerfManager, Vmware.ManagedObjectReference Target, Vmware.PerfMetricId[] Ids, out Vmware.PerfCounterInfo[] Counters, out Vmware.PerfEntityMetricBase[] Values, out String ErrorMessage)
    {
      Counters = null;
      Values = null;
      ErrorMessage = String.Empty;

      try
      {
        // GetCounterIdsFrom turns the metric ids into the plain counter ids that QueryPerfCounter
        // takes.
        Counters = VmService.QueryPerfCounter(PerfManager, GetCounterIdsFrom(Ids));
        if (Counters == null || Counters.Length == 0)
        {
          ErrorMessage = "Could not query the available counters for the found metrics.";
          return false;
        }

        Vmware.PerfQuerySpec qSpec = new Vmware.PerfQuerySpec();
        qSpec.entity = Target;
        // maxSample 1 asks for only the most recent sample at the given interval id.
        qSpec.maxSample = 1;
        qSpec.maxSampleSpecified = true;
        qSpec.intervalId = IntervalId;
        qSpec.intervalIdSpecified = true;
        qSpec.metricId = Ids;

        Values = VmService.QueryPerf(PerfManager, new Vmware.PerfQuerySpec[] { qSpec });
        if (Values == null || Values.Length == 0)
        {
          ErrorMessage = "Could not query the available metrics.";
          return false;
        }
      }
      catch (Exception e)
      {
        // Exceptions are folded into the message, so that EnumerateStats can retry or report them.
        ErrorMessage = "Could not retrieve the counters and values.  Error was: " + e.Message;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Writes a metrics element for one host or VM, with an intervalid attribute naming the
    /// sampling interval used. Tries the provider's refresh rate first and falls back to 300
    /// seconds once, writing a warning attribute or an error element when it does.
    /// </summary>
    private void EnumerateStats(Vmware.ManagedObjectReference PerfManager, Vmware.ManagedObjectReference Target)
    {
      WriteTimeStamp("START EnumerateStats()");
      Writer.WriteWhitespace("\r\n");
      Writer.WriteStartElement("metrics");
      try
      {
        Vmware.PerfProviderSummary ppSummary =
                VmService.QueryPerfProviderSummary(PerfManager, Target);

        // The one-hour query window ends at the server clock, not the local clock, so a difference
        // between the two clocks does not shift it.
        DateTime serverTime = VmService.CurrentTime(ServiceRef);
        DateTime startTime = serverTime.Subtract(new TimeSpan(1, 0, 0));
        DateTime endTime = serverTime;

        Int32 RefreshRate = 300; // Default is 300 sec for summary
        // When the provider has no positive refresh rate, the 300-second default stays.
        if (ppSummary.refreshRate > 0)
        {
          RefreshRate = ppSummary.refreshRate;
        }

        // Need to get the metrics first
        Vmware.PerfMetricId[] ids =
                VmService.QueryAvailablePerfMetric(
                PerfManager, Target, startTime, false,
                endTime, false, RefreshRate, true);

        // If the first interval was already 300 there is nothing to fall back to, so the error is
        // final. Attributes come before any child element because XmlTextWriter rejects an
        // attribute once content has been written.
        if (ids == null || ids.Length == 0)
        {
          if (RefreshRate == 300)
          {
            Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
            Writer.WriteElementString("error", "Could not query the available metrics.");
            Writer.WriteEndElement();
            WriteTimeStamp("END EnumerateStats() - error");
            return;
          }
          // fallback on 300, the default for summary
          ids =
                  VmService.QueryAvailablePerfMetric(PerfManager, Target, startTime,
                  false, endTime, false, 300, true);

          if (ids == null || ids.Length == 0)
          {
            Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
            Writer.WriteElementString("error", "Could not query the available metrics for the current and default intervals.");
            Writer.WriteEndElement();
            WriteTimeStamp("END EnumerateStats() - error");
            return;
          }
          RefreshRate = 300;
          // Example: a provider rate of 20 with no metrics retries with 300; if that succeeds,
          // RefreshRate becomes 300 and this warning names 20.
          Writer.WriteAttributeString("warning", "Could not query the available metrics with intervalid " + ppSummary.refreshRate.ToString() + " falling back on 300.");
        }

        Vmware.PerfCounterInfo[] counters = null;
        Vmware.PerfEntityMetricBase[] values = null;
        String errMessage;
        // Second retry path: the metric list was found but the counters or values failed, so the
        // whole query is repeated with 300, unless 300 was already in use.
        if (!GetCountersAndValues(RefreshRate, PerfManager, Target, ids, out counters, out values, out errMessage))
        {
          if (RefreshRate == 300)
          {
            Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
            Writer.WriteElementString("error", errMessage);
            Writer.WriteEndElement();
            WriteTimeStamp("END EnumerateStats() - error");
            return;
          }

          RefreshRate = 300;
          ids = VmService.QueryAvailablePerfMetric(PerfManager, Target, startTime, false, endTime, false, RefreshRate, true);
          if (ids == null || ids.Length == 0)
          {
            Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
            Writer.WriteElementString("error", "Could not query the available metrics for the default interval.  Previously tried intervalid" + ppSummary.refreshRate + " but failed with: " + errMessage);
            Writer.WriteEndElement();
            WriteTimeStamp("END EnumerateStats() - error");
            return;
          }

          if (!GetCountersAndValues(RefreshRate, PerfManager, Target, ids, out counters, out values, out errMessage))
          {
            Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
            Writer.WriteElementString("error", "Could not query the available counters and values for the default interval.  Previously tried intervalid" + ppSummary.refreshRate + " but failed with: " + errMessage);
            Writer.WriteEndElement();
            WriteTimeStamp("END EnumerateStats() - error");
            return;
          }
        }

        // The attribute has to be written before WriteStats adds metric child elements.
        Writer.WriteAttributeString("intervalid", RefreshRate.ToString());
        WriteStats(RefreshRate, counters, values);
        Writer.WriteEndElement();
      }
      catch (Exception e)
      {
        // The metrics element is closed before the error is written, so the error element becomes
        // a sibling of metrics in the enclosing element.
        Writer.WriteEndElement();
        Writer.WriteElementString("error", "Error retrieving metrics: " + e.Message);
      }
      WriteTimeStamp("END EnumerateStats()");
    }

    /// <summary>
    /// Gets the IDs from metrics
    /// </summary>
    /// <param name="Ids"></param>
    /// <returns></returns>
    private static int[] GetCounterIdsFrom(Vmware.PerfMetricId[] Ids)
    {
      // Keeps the input order and any duplicates, giving one counter id per metric id; several
      // instances of one counter give repeated ids.
      List<int> retVal = new List<int>();
      foreach (Vmware.PerfMetricId id in Ids)
      {
        retVal.Add(id.counterId);
      }
      return retVal.ToArray();
    }

    /// <summary>
    /// Gets the counter from the metric
    /// </summary>
    /// <param name="MetricId"></param>
    /// <param name="Counters"></param>
    /// <returns></returns>
    private static Vmware.PerfCounterInfo GetCounter(Vmware.PerfMetricId MetricId, Vmware.PerfCounterInfo[] Counters)
    {
      // Linear search for the first counter whose key equals the metric's counterId; returns null
      // when none matches.
      foreach (Vmware.PerfCounterInfo pci in Counters)
      {
        if (pci.key == MetricId.counterId)
        {
          return pci;
        }
      }
      return null;
    }
    #endregion

    /// <summary>
    /// Disconnect the web service connection 
    /// </summary>
    public void Disconnect()
    {
      WriteTimeStamp("START Disconnect()");
      // Logout is attempted only when Login ran. A logout error is written but does not stop the
      // cleanup below.
      if (CurrentSession != null)
      {
        try
        {
          VmService.Logout(Content.sessionManager);
        }
        catch (Exception e)
        {
          Writer.WriteElementString("error", "Error disconnecting from the webservice: " + e.Message);
        }
        CurrentSession = null;
      }

      // After this, VmService and Content are null, so any query method needs a new Connect first.
      VmService.Dispose();
      Content = null;
      VmService = null;
      WriteTimeStamp("END Disconnect()");
    }

    #endregion
  }
}
