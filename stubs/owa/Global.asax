<%@ Application Language="C#" %>
<%-- Stand-in for the IIS host: in IIS, Response.End() during an asynchronous event only completes
     the request; Mono aborts the thread instead and reports that as an error. The error is dropped
     here, so the response (a redirect, a page) goes out as IIS would send it. --%>
<script runat="server">
  void Application_Error(object sender, EventArgs e)
  {
    if (Server.GetLastError() is System.Threading.ThreadAbortException)
    {
      Server.ClearError();
    }
  }
</script>
