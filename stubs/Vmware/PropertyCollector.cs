// Stands in for the vSphere web service: the property collector's types of its SOAP proxy, with
// the members that Dorlator reads or sets.
namespace Vmware
{
  using System.Xml.Serialization;

  public class ManagedObjectReference
  {
    [XmlAttribute]
    public string type;
    [XmlText]
    public string Value;
  }

  public class ServiceContent
  {
    public ManagedObjectReference rootFolder;
    public ManagedObjectReference propertyCollector;
    public ManagedObjectReference sessionManager;
    public ManagedObjectReference perfManager;
  }

  /// <summary>
  /// Empty in this stub, unlike vSphere's UserSession, which carries the session key, user name and
  /// login time.
  /// </summary>
  public class UserSession
  {
  }

  public class PropertySpec
  {
    public string type;
    public bool all;
    public bool allSpecified;
    public string[] pathSet;
  }

  public class PropertyFilterSpec
  {
    public PropertySpec[] propSet;
    public ObjectSpec[] objectSet;
  }

  public class ObjectSpec
  {
    public ManagedObjectReference obj;
    public bool skip;
    public bool skipSpecified;
    public SelectionSpec[] selectSet;
  }

  public class SelectionSpec
  {
    public string name;
  }

  public class TraversalSpec : SelectionSpec
  {
    public string type;
    public string path;
    public bool skip;
    public bool skipSpecified;
    public SelectionSpec[] selectSet;
  }

  public class ObjectContent
  {
    public ManagedObjectReference obj;
    [XmlElement("propSet")]
    public DynamicProperty[] propSet;
  }

  public class DynamicProperty
  {
    [XmlAttribute]
    public string name;
    public object val;
  }

  public enum PropertyChangeOp
  {
    assign,
    remove
  }

  public class PropertyChange
  {
    public string name;
    public PropertyChangeOp op;
    public object val;
  }

  public class UpdateSet
  {
    public string version;
    public PropertyFilterUpdate[] filterSet;
  }

  public class PropertyFilterUpdate
  {
    public ObjectUpdate[] objectSet;
  }

  public enum ObjectUpdateKind
  {
    modify,
    enter,
    leave
  }

  public class ObjectUpdate
  {
    public ObjectUpdateKind kind;
    public PropertyChange[] changeSet;
  }

  /// <summary>
  /// Only success and error exist in this stub, unlike vSphere's TaskInfoState, which also has
  /// queued and running.
  /// </summary>
  public enum TaskInfoState
  {
    success,
    error
  }

  public class TaskInfo
  {
    public TaskInfoState state;
    public LocalizedMethodFault error;
  }

  public class LocalizedMethodFault
  {
    public MethodFault fault;
    public string localizedMessage;
  }

  public class MethodFault
  {
  }
}
