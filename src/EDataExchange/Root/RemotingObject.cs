/*
 * Empty MarshalByRefObject base, so subclasses cross application domains by reference.
 */
using System;

namespace DataExchange.Root
{
	public class RemotingObject : MarshalByRefObject
	{
	}
}
