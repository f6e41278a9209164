/*
 * STAND-IN for the licence server, which can't be had here. It is not the server and issues no
 * licences: it listens on the loopback address given on its command line and refuses everything.
 * POST api/activate is answered ok:false with code invalid_key, POST api/unbind ok:false with code
 * not_bound, and GET offline is a short page saying that this stand-in issues no licences. Point
 * the tools at it with WELTERIA_LICENSE_SERVER_URL (or LicenseServerUrl in app.config).
 */
using System;
using System.Net;
using System.Text;
using WelteRia.Core.Licensing;

namespace WelteRia.LicenseServerStub;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var address) || !address.IsLoopback)
        {
            Console.Error.WriteLine("用法：LicenseServerStub http://127.0.0.1:<port>/");
            return 64;
        }

        var prefix = address.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("授权服务器替身（总是拒绝）正在监听 " + prefix);

        while (true)
        {
            var context = listener.GetContext();
            var path = context.Request.Url!.AbsolutePath.Substring(address.AbsolutePath.TrimEnd('/').Length).Trim('/');
            var post = context.Request.HttpMethod == "POST";
            if (post && path == "api/activate")
                Reply(context, 200, "application/json", Refusal(ActivationCodes.InvalidKey));
            else if (post && path == "api/unbind")
                Reply(context, 200, "application/json", Refusal(ActivationCodes.NotBound));
            else if (!post && path == "offline")
                Reply(context, 200, "text/html", "<!DOCTYPE html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><title>离线激活</title>"
                    + "<p>这是授权服务器的替身，不签发任何授权。</p></html>");
            else
                Reply(context, 404, "application/json", Refusal(ActivationCodes.InvalidRequest));
        }
    }

    private static string Refusal(string code) =>
        LicenseJson.Serialize(new ActivationResponse { Ok = false, Code = code, Message = ActivationCodes.ToChineseMessage(code) });

    private static void Reply(HttpListenerContext context, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
