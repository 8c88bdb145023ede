using log4net;

namespace TopoMap
{
	/// <summary>
	/// Template for further use
	/// </summary>
	public class Template
	{
		/// <summary>
		/// The logger is not used yet in this class.
		/// </summary>
		private static readonly ILog _logger = LogManager.GetLogger(typeof(Template));		

		public Template()
		{
		}
	}
}
