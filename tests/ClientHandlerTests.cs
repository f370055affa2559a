/*
 * Checks that every algorithm the factory registers accepts removal of an event handler for a
 * client that never registered. For each request name it fetches the algorithm; the alignment
 * algorithm is fetched by its SourceLevel name. It then reflects over each public
 * Remove…EventHandler method, binds a new ClientHandler's Receive to that method's delegate type
 * and unregisters it under a fresh client id. Failures are collected and asserted empty only at
 * the end, so one run reports all of them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Agilent.Physics;
using Xunit;

namespace SAHardwareControl.Tests
{
    public class ClientHandlerTests
    {
        [Fact]
        public void EveryRequestTakesAClientsUnregisterBeforeAnyClientRegistered()
        {
            using (Instrument instrument = Instrument.Simulated())
            {
                List<string> failed = new List<string>();
                foreach (string request in instrument.Factory.AlgorithmBuilders.Keys)
                {
                    IPhysicsAlgorithm algorithm = request == "Alignment"
                        ? instrument.Server.GetAlignment("SourceLevel")
                        : instrument.Server.GetAlgorithm(request);
                    foreach (MethodInfo remove in algorithm.GetType().GetMethods())
                    {
                        if (!remove.Name.StartsWith("Remove") || !remove.Name.EndsWith("EventHandler"))
                        {
                            continue;
                        }
                        // Passing false as throwOnBindFailure makes CreateDelegate return null
                        // when Receive does not fit the delegate type. That case is listed as a
                        // failure and the method is skipped.
                        Delegate handler = Delegate.CreateDelegate(remove.GetParameters()[0].ParameterType, new PhysicsServer.ClientHandler(),
                            typeof(PhysicsServer.ClientHandler).GetMethod("Receive"), false);
                        if (handler == null)
                        {
                            failed.Add(request + "." + remove.Name + ": " + remove.GetParameters()[0].ParameterType);
                            continue;
                        }
                        try
                        {
                            PhysicsServer.Unregister(algorithm, remove.Name, handler, Guid.NewGuid());
                        }
                        catch (TargetInvocationException e)
                        {
                            failed.Add(request + "." + remove.Name + ": " + e.InnerException.GetType().Name);
                        }
                    }
                }
                Assert.Empty(failed);
            }
        }
    }
}
