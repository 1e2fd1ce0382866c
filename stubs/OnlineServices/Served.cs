// The host names this program answers for (through ConnectProxy), each a route group bound to its host.
namespace OnlineServices
{
    public static class Served
    {
        public static readonly HashSet<string> Hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static RouteGroupBuilder Group(WebApplication app, params string[] hosts)
        {
            foreach (var host in hosts)
            {
                Hosts.Add(host);
            }
            var group = app.MapGroup("");
            group.RequireHost(hosts);
            return group;
        }
    }
}
