<%@ WebHandler Language="C#" Class="Remoting" %>
// Stands in for the FluorineFx gateway, which can't be had here, and does its part and no more:
// a POST names the FlashRemoting method (method=NewRemoteID, CreateControl or SendEvent) and its
// arguments (remoteId, controlPath, name); the other posted fields make SendEvent's value dictionary.
// It writes the dictionary that comes back, one key=value a line.
using System.Collections.Generic;
using System.Web;
using Flash.Web;

public class Remoting : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var form = context.Request.Form;
        var service = new FlashRemoting();
        context.Response.ContentType = "text/plain";
        if (form["method"] == "NewRemoteID")
        {
            context.Response.Write(service.NewRemoteID());
            return;
        }

        var value = new Dictionary<string, object>();
        foreach (string key in form)
            if (key != "method" && key != "remoteId" && key != "controlPath" && key != "name")
                value[key] = form[key];
        var result = form["method"] == "CreateControl"
            ? service.CreateControl(form["remoteId"], form["controlPath"])
            : service.SendEvent(form["remoteId"], form["name"], value);
        foreach (var pair in result)
            context.Response.Write(pair.Key + "=" + pair.Value + "\n");
    }
}
