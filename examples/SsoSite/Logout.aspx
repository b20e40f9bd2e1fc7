<%@ Page Language="C#" %>
<script runat="server">
    // 单点登录的退出：清除当前Cookie域的登录Cookie，有 ReturnUrl 时返回
    protected void Page_Load(object sender, EventArgs e)
    {
        ZALNERA.SSO.Service.HttpCookieHelper.ClearCurrentAuthCooike();
        if (!string.IsNullOrEmpty(Request["ReturnUrl"]))
        {
            Response.Redirect(Request["ReturnUrl"]);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>退出</title></head>
<body><p>您已退出单点登录。</p></body>
</html>
