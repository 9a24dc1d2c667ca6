/*
 * Extends IDataProvider with one extra call that hands the provider a dictionary of named
 * settings.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenlaLix
{
	[Guid("58451B0E-10A7-44E4-B91A-A06E42A95578")]
	[TypeIdentifier]
	[ComImport]
	public interface IDataProvider2 : IDataProvider
	{
		void Initialize(IDictionary<string, object> settings);
	}
}
