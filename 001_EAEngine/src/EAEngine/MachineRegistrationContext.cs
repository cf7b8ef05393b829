/*
 * Holds the identifiers for registering a machine and renders them as one labelled line of text.
 */
namespace EAEngine
{
    public class MachineRegistrationContext
    {
        public string AccountToken { get; set; }

        public string MachineId { get; set; }

        public string MachineName { get; set; }

        public string NebulaId { get; set; }

        public string RequestedGroupId { get; set; }

        public string AdObjectId { get; set; }

        public override string ToString()
        {
            // A null property leaves only its label, because C# string concatenation treats null
            // as empty.
            return "AccountToken:" + AccountToken + " MachineName:" + MachineName + " MachineId:" + MachineId + " NebulaId:" + NebulaId + " GroupId:" + RequestedGroupId + " ADObjectId:" + AdObjectId;            
        }
    }
}
