/*
 * Checks the keys AdmissionObject builds. For a DataDescription, a key is its full type name
 * followed by TargetSiteId, TaskSessionID and TaskID read from TaskInfo, then Identifier, all
 * joined by dots.
 */
using DataExchange.Types;
using Xunit;

namespace DataExchange.Admissions.Tests
{
	public class AdmissionObjectTests
	{
		[Fact]
		public void KeysOfDataDescriptionsAndOtherObjects()
		{
			DataDescription session = new DataDescription();
			session.TaskInfo = "TargetSiteId=S1;TaskSessionID=7";
			session.Identifier = "X";
			DataDescription task = new DataDescription();
			task.TaskInfo = "TaskSessionID=7;TaskID=T;TargetSiteId=S1";

			Assert.Equal("DataExchange.Types.DataDescription.S1.7..X", AdmissionObject.GetObjectKey(session));
			// The repeatable key drops TaskSessionID, and only the description with a TaskID
			// counts as repeatable.
			Assert.Equal("DataExchange.Types.DataDescription.S1..X", AdmissionObject.GetObjectRepeatableKey(session));
			Assert.False(AdmissionObject.IsRepeatable(session));

			Assert.Equal("DataExchange.Types.DataDescription.S1.7.T.", AdmissionObject.GetObjectKey(task));
			Assert.Equal("DataExchange.Types.DataDescription.S1.T.", AdmissionObject.GetObjectRepeatableKey(task));
			Assert.True(AdmissionObject.IsRepeatable(task));

			Assert.Equal("DataExchange.Types.DataDescription....", AdmissionObject.GetObjectKey(new DataDescription()));
			// An object that is not a DataDescription is keyed by its type name alone.
			Assert.Equal("System.String", AdmissionObject.GetObjectKey("abc"));
			Assert.False(AdmissionObject.IsRepeatable("abc"));
		}
	}
}
