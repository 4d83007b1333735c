// Stand-in for the replication and module licence checks. The activation data they need is not
// part of this library, so every check refuses.
using System.Text;

internal partial class Module1
{
    internal static unsafe bool gfu(Replication.CReplicationActivation* self, DataObjects.CustomerDataObject* cust, DataObjects.TaskDataObject.OperatingMode mode) => false;

    internal static unsafe bool gfu(Replication.CReplicationActivation* self, DataObjects.ComputerDataObject* comp, DataObjects.TaskDataObject.OperatingMode mode) => false;

    internal static unsafe bool gfu(Replication.CReplicationActivation* self, DataObjects.LocationDataObject* custLocation, DataObjects.TaskDataObject.OperatingMode mode) => false;

    internal static unsafe bool giz(ActivationVerification* self, std.basic_string* moduleOption, ValidationTypes types, std.basic_string* message)
    {
        fixed (byte* reason = Encoding.ASCII.GetBytes("No activation data to validate the module against.\0"))
        {
            ClearString(message);
            *(int*)message = (int)_strdup((sbyte*)reason);
        }
        return false;
    }
}
