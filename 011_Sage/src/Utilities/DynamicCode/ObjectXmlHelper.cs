namespace Sage.Utilities.DynamicCode
{
	/// <summary>
	/// Object XML helper to enabled overriding CompileMethod to save the dynamic dlls...
	/// </summary>
	public sealed class ObjectXmlHelper: System.IDisposable
	{
		#region Constructor
		private ObjectXmlHelper() 
		{

		}

		public ObjectXmlHelper(string assemblyFileLocation)
		{
			ObjectXmlAssemblyWorker.Instance.State.AssemblyFileLocation = assemblyFileLocation;
		} 
		#endregion Constructor	 

		#region IDisposable Members
		public void Dispose()
		{
			ObjectXmlAssemblyWorker.Instance.State.Clear();
		} 
		#endregion IDisposable Members
	}
}
