/*
 * Write stores the given XML in a new temporary file and sets the process-wide TFS_STANDIN_STORE
 * variable to that file's path. It must run before anything reads the store, and the latest call
 * wins. Notification assembles event XML from its arguments, deserializes it, and wraps it with a
 * collection identity in a TfsEvent.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ScrumForTeamSystem.EventService.Infrastructure;

/// <summary>Writes a TFS stand-in state file and points TFS_STANDIN_STORE at it; builds its notifications.</summary>
internal static class StandInStore
{
    public static string Write(string xml)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, xml);
        // Setting this again replaces any earlier path, so a file written by an earlier call is no
        // longer used.
        Environment.SetEnvironmentVariable("TFS_STANDIN_STORE", path);
        return path;
    }

    /// <summary>The WorkItemChangedEvent that TFS sends for a work item of its DefaultCollection.</summary>
    public static TfsEvent Notification(int id, string type, string changedStringFields, string relations = "")
    {
        // The id and type are given as both old and new values, so they read as unchanged.
        // changedStringFields and relations go in as raw XML and must be well-formed fragments or
        // empty.
        var xml = $"<WorkItemChangedEvent><CoreFields><IntegerFields><Field><Name>ID</Name><ReferenceName>System.Id</ReferenceName><OldValue>{id}</OldValue><NewValue>{id}</NewValue></Field></IntegerFields>"
            + $"<StringFields><Field><ReferenceName>System.WorkItemType</ReferenceName><OldValue>{type}</OldValue><NewValue>{type}</NewValue></Field></StringFields></CoreFields>"
            + $"<ChangedFields><IntegerFields /><StringFields>{changedStringFields}</StringFields></ChangedFields>{relations}</WorkItemChangedEvent>";
        return new TfsEvent(
            new XmlSerializer(typeof(WorkItemChangedEvent)).Deserialize(new StringReader(xml)),
            new TFSIdentity("<TeamFoundationServer url='http://localhost:8080/tfs/DefaultCollection/Services/v3.0/LocationService.asmx' />"));
    }
}
