// Replacement of the Flash.External bridge: Flash's ExternalInterface XML between the player
// and its movie, through the Flash control's FlashCall, SetReturnValue and CallFunction.
using System;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using AxShockwaveFlashObjects;

namespace Flash.External
{
    public delegate object ExternalInterfaceCallEventHandler(object sender, ExternalInterfaceCallEventArgs e);

    public class ExternalInterfaceCall
    {
        public string FunctionName { get; set; }

        public object[] Arguments { get; set; }
    }

    public class ExternalInterfaceCallEventArgs : EventArgs
    {
        public ExternalInterfaceCallEventArgs(ExternalInterfaceCall functionCall)
        {
            FunctionCall = functionCall;
        }

        public ExternalInterfaceCall FunctionCall { get; private set; }
    }

    public class ExternalInterfaceProxy
    {
        private readonly AxShockwaveFlash flash;

        public event ExternalInterfaceCallEventHandler ExternalInterfaceCall;

        public ExternalInterfaceProxy(AxShockwaveFlash flash)
        {
            this.flash = flash;
            flash.FlashCall += new _IShockwaveFlashEvents_FlashCallEventHandler(FlashCall);
        }

        public object Call(string functionName, params object[] arguments)
        {
            StringBuilder request = new StringBuilder("<invoke name=\"" + SecurityElement.Escape(functionName) + "\" returntype=\"xml\"><arguments>");
            foreach (object argument in arguments ?? new object[0])
                request.Append(Encode(argument));
            request.Append("</arguments></invoke>");
            return Decode(Parse(flash.CallFunction(request.ToString())));
        }

        private void FlashCall(object sender, _IShockwaveFlashEvents_FlashCallEvent e)
        {
            XmlElement invoke = Parse(e.request);
            ExternalInterfaceCall call = new ExternalInterfaceCall();
            call.FunctionName = invoke.GetAttribute("name");
            XmlNodeList values = invoke.SelectNodes("arguments/*");
            call.Arguments = new object[values.Count];
            for (int i = 0; i < values.Count; i++)
                call.Arguments[i] = Decode((XmlElement)values[i]);
            object result = null;
            if (ExternalInterfaceCall != null)
                result = ExternalInterfaceCall(this, new ExternalInterfaceCallEventArgs(call));
            flash.SetReturnValue(Encode(result));
        }

        private static XmlElement Parse(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>
        /// ArrayList and Hashtable values, which the Flash.External serializer writes as
        /// &lt;array&gt; and &lt;object&gt;, go out here as a &lt;string&gt; of ToString().
        /// </summary>
        private static string Encode(object value)
        {
            if (value == null)
                return "<null/>";
            if (value is bool)
                return (bool)value ? "<true/>" : "<false/>";
            if (value is string)
                return "<string>" + SecurityElement.Escape((string)value) + "</string>";
            if (value is IConvertible && ((IConvertible)value).GetTypeCode() >= TypeCode.SByte && ((IConvertible)value).GetTypeCode() <= TypeCode.Decimal)
                return "<number>" + Convert.ToString(value, CultureInfo.InvariantCulture) + "</number>";
            return "<string>" + SecurityElement.Escape(value.ToString()) + "</string>";
        }

        /// <summary>
        /// &lt;array&gt; and &lt;object&gt; elements, which Flash.External decodes into an
        /// ArrayList and a Hashtable, give null in this stub.
        /// </summary>
        private static object Decode(XmlElement value)
        {
            switch (value.Name)
            {
                case "string":
                    return value.InnerText;
                case "number":
                    return double.Parse(value.InnerText, CultureInfo.InvariantCulture);
                case "true":
                    return true;
                case "false":
                    return false;
                default:
                    return null;
            }
        }
    }
}
