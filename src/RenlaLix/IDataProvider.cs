/*
 * Declares the COM-imported contract for deriving a data key and a download URL from a list of
 * keys, and for reading values from a file.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenlaLix
{
	[ComImport]
	[TypeIdentifier]
	[Guid("58451B0E-10A7-44E4-B91A-A06E42A95575")]
	public interface IDataProvider
	{
		string GetDataKey(IList<string> keys);

		int GetDataFromFile(IList<string> keys, IDictionary<string, object> values, string fileName);

		string GetDataUrl(IList<string> keys);
	}
}
