using System;
using System.Net;
using System.Net.Sockets;
using Ninject;
using Quadania.Client.Repository;
using Xunit;

namespace Quadania.Tests
{
    public class RestServerRepositoryTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. The listener is stopped so that connections
        /// there are refused; another process could still take the port meanwhile.
        /// </summary>
        private static string DeadEndpoint()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/api";
        }

        private static IServerRepository Repository()
        {
            var kernel = new StandardKernel();
            kernel.Bind<ILocalRepository>().To<RegistryLocalRepository>();
            kernel.Bind<IServerRepository>().To<RestServerRepository>();
            return kernel.Get<IServerRepository>();
        }

        [Fact]
        public void FailoverTriesTheNextEndpointAndRemembersTheOneThatAnswered()
        {
            var computerId = Guid.NewGuid();
            using (var server = new TestServer(new { GetComputerId = computerId }))
            {
                var dead = DeadEndpoint();
                TestRegistry.Reset(dead, server.Endpoint);
                // LastEndpoint starts at the dead endpoint so that the first attempt fails. After
                // the call it must name the server that answered.
                TestRegistry.Set("", "LastEndpoint", dead);

                Assert.Equal(computerId, Repository().GetComputerId(Guid.Empty, Guid.NewGuid(), "00:11:22:33:44:55", "pc1"));
                Assert.Equal(server.Endpoint, new RegistryLocalRepository(null).GetProperty("LastEndpoint"));
            }
        }

        [Fact]
        public void AllEndpointsFailingGivesOneExceptionNamingEach()
        {
            // A server with no answers fails too, so both endpoints must appear in the single
            // exception.
            using (var server = new TestServer(new { }))
            {
                var dead = DeadEndpoint();
                TestRegistry.Reset(dead, server.Endpoint);

                var error = Assert.Throws<Exception>(() => Repository().GetComputerId(Guid.Empty, Guid.NewGuid(), "", "pc1"));
                Assert.Contains(dead, error.Message);
                Assert.Contains(server.Endpoint, error.Message);
            }
        }
    }
}
