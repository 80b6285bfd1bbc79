/*
 * Carries the inputs for one unit of work: a plugin path and a ManualResetEvent, plus either a job
 * name or a directory, instance name and instance hashtable, depending on the constructor used.
 */
using System.Collections;
using System.Threading;

namespace PelveVik
{
	class TaskObject
	{
		public ManualResetEvent manualEvent;
		public string pluginPath;
		public string jobName;
		public string dirName;
		public string instance;
		public Hashtable instanceData;
		/// <summary>
		/// Leaves jobName, dirName, instance and instanceData null.
		/// </summary>
		public TaskObject(string path, ManualResetEvent eventObj)
		{
			manualEvent = eventObj;
			pluginPath = path;
		}
		public TaskObject(string path, string job, ManualResetEvent eventObj)
		{
			manualEvent = eventObj;
			pluginPath = path;
			jobName = job;
		}
		/// <summary>
		/// Leaves jobName null, so only this form carries instance data.
		/// </summary>
		public TaskObject(string file,string namedir,string instanceName,Hashtable instData, ManualResetEvent resetEvent)
		{
			manualEvent = resetEvent;
			pluginPath = file;
			dirName =  namedir;
			instance = instanceName;
			instanceData = instData;
		}
	}
}
