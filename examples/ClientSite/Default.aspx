<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>业务系统</title></head>
<body>
  <form runat="server">
    <p>您好，<%= HttpUtility.HtmlEncode(Session["ZALNERA_SSO_UserName"] ?? (Context.User == null ? "" : Context.User.Identity.Name)) %></p>
    <p id="menu"></p>
    <p><a href="logout.axd">退出</a></p>
  </form>
  <script type="text/javascript">
    window.onload = function () {
      if (typeof realname !== "undefined") { document.title = realname + " - 业务系统"; }
      if (typeof wd_sso_menuInfo !== "undefined") { document.getElementById("menu").textContent = wd_sso_menuInfo; }
    };
  </script>
</body>
</html>
