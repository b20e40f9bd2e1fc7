<%@ Page Language="C#" %>
<%@ Import Namespace="ZALNERA.SSO.Security" %>
<%@ Import Namespace="ZALNERA.SSO.Service" %>
<%@ Import Namespace="ZALNERA.SSO.Utility" %>
<%@ Import Namespace="ZALNERA.SSO.Utility.Enums" %>
<script runat="server">
    // 单点登录页：接收 RedirectLogin 带来的 challenge、systemCode、ReturnUrl 和 message，登录后写入 Cookie 并返回 ReturnUrl
    string message;
    LoginUserInfo visitor;

    string Challenge
    {
        get { return Request["challenge"] ?? GeneralConverter.ToBase64String(ZALNERA.SSO.Security.KeyGenerator.BytesGenerator.GeneratorCR1()); }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        message = Request["message"];
        visitor = new VisitorCookie().UserInfo;
        if (Request.HttpMethod != "POST")
        {
            return;
        }
        string userName = Request.Form["UserName"];
        string password = Request.Form["Password"];
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
        {
            message = "请输入用户名和密码";
            return;
        }
        ValidateCode code;
        AuthContents authContents = SecurityTokenService.ValidateUser("", userName, password, Request["systemCode"], Challenge, out code, Request.Form["ClientDate"]);
        if (authContents == null)
        {
            message = EnumDescriptor.GetDescription(code);
            return;
        }
        HttpCookieHelper.SetCurrentDomainCookie(authContents);
        HttpCookieHelper.SetPasswordExpireDaysCookie(authContents);
        if (Request.Form["RememberMe"] == "on")
        {
            var cookie = new VisitorCookie();
            cookie.UserInfo = new LoginUserInfo { UserName = userName, Password = password, RememberMe = true };
            cookie.SaveInfo();
        }
        if (string.IsNullOrEmpty(Request["ReturnUrl"]))
        {
            message = "登录成功";
            return;
        }
        Response.Redirect(Request["ReturnUrl"]);
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>单点登录</title></head>
<body>
  <form method="post" action="Login.aspx">
    <input type="hidden" name="challenge" value="<%= HttpUtility.HtmlAttributeEncode(Challenge) %>" />
    <input type="hidden" name="systemCode" value="<%= HttpUtility.HtmlAttributeEncode(Request["systemCode"]) %>" />
    <input type="hidden" name="ReturnUrl" value="<%= HttpUtility.HtmlAttributeEncode(Request["ReturnUrl"]) %>" />
    <input type="hidden" name="ClientDate" id="ClientDate" />
    <p class="message"><%= HttpUtility.HtmlEncode(message) %></p>
    <p>用户名 <input name="UserName" value="<%= HttpUtility.HtmlAttributeEncode(visitor.UserName) %>" /></p>
    <p>密码 <input name="Password" type="password" value="<%= HttpUtility.HtmlAttributeEncode(visitor.Password) %>" /></p>
    <p><label><input name="RememberMe" type="checkbox" <%= visitor.RememberMe ? "checked" : "" %> /> 记住我</label></p>
    <p><button type="submit">登录</button></p>
  </form>
  <script>
    var now = new Date(), pad = function (n) { return (n < 10 ? "0" : "") + n; };
    document.getElementById("ClientDate").value = now.getFullYear() + "-" + pad(now.getMonth() + 1) + "-" + pad(now.getDate())
      + " " + pad(now.getHours()) + ":" + pad(now.getMinutes()) + ":" + pad(now.getSeconds());
  </script>
</body>
</html>
