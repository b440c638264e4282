// Stand-in for a WattBox's HTTP/XML interface (a device): wattbox_info.xml and control.cgi behind Basic authentication.
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace WattBoxSim
{
    public class XmlInterface : IDisposable
    {
        private WattBox _box { get; set; }
        private HttpListener _listener { get; set; }

        public XmlInterface(WattBox box, string address, int port = 80)
        {
            _box = box;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://{address}:{port}/");
            _listener.Start();
            Task.Run(serve);
        }

        private async Task serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                handleRequest(context);
            }
        }

        private void handleRequest(HttpListenerContext context)
        {
            _box.receive(context.Request.RawUrl);
            string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(_box.Username + ":" + _box.Password));
            string reply = null;
            if (context.Request.Headers["Authorization"] == expected)
            {
                if (context.Request.Url.AbsolutePath == "/wattbox_info.xml")
                    reply = info();
                else if (context.Request.Url.AbsolutePath == "/control.cgi")
                    reply = control(context.Request.QueryString["outlet"], context.Request.QueryString["command"]);
            }
            else
                context.Response.StatusCode = 401;
            if (reply == null && context.Response.StatusCode == 200) context.Response.StatusCode = 404;
            byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
            context.Response.ContentType = "application/xml";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string info()
        {
            string names, methods;
            lock (_box)
            {
                names = string.Join(",", _box.Outlets.Select(x => "{" + SecurityElement.Escape(x.Name) + "}"));
                methods = string.Join(",", _box.Outlets.Select(x => x.Mode == "disabled" ? "0" : x.Mode == "reset" ? "2" : "1"));
            }
            return "<?xml version=\"1.0\"?><request>" +
                $"<hardware_version>{SecurityElement.Escape(_box.Model)}</hardware_version>" +
                $"<outlet_name>{names}</outlet_name>" +
                $"<outlet_method>{methods}</outlet_method>" +
                $"<outlet_status>{_box.Status}</outlet_status>" +
                "<auto_reboot>0</auto_reboot></request>";
        }

        private string control(string outlet, string command)
        {
            if (!int.TryParse(outlet, out int index) || index < 1 || index > _box.Outlets.Count) return null;
            switch (command)
            {
                case "0": _box.setOutlet(index, false); break;
                case "1": _box.setOutlet(index, true); break;
                case "3": _box.resetOutlet(index); break;
                default: return null;
            }
            return $"<?xml version=\"1.0\"?><request><outlet_status>{_box.Status}</outlet_status><auto_reboot>0</auto_reboot></request>";
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
