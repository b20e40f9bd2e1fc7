#!/usr/bin/env bash
# The sign-on flow and NClient's modules and handlers, asked of the running example sites with curl as a browser would ask.
# run.sh test starts the sites (app.example.test:8081, sso.example.test:8082) before it calls this.
set -uo pipefail
app=http://app.example.test:8081 sso=http://sso.example.test:8082
setting="$(dirname "$0")/../examples/ClientSite/Setting.xml"
jar=$(mktemp) passed=0 failed=0
original=$(cat "$setting")
trap 'printf "%s\n" "$original" > "$setting"; rm -f "$jar"' EXIT
check() { # check NAME TEXT PATTERN: TEXT holds the extended regex PATTERN
  if grep -Eq -- "$3" <<< "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; echo "$2" | head -20; fi
}
get() { curl -s -i -b "$jar" -c "$jar" "$@"; }
setting() { sed -i "$1" "$setting"; sleep 0.1; }

# the guard in front of every page
check "no cookies: to the SSO login with a new challenge" "$(get "$app/Default.aspx")" \
  "^Location: $sso/Login.aspx\?challenge=[^&]{300,}&systemCode=APP&ReturnUrl=http%3a%2f%2fapp.example.test%3a8081%2fDefault.aspx"
check "excluded file passes" "$(get "$app/getAuthContents.axd")" "^HTTP/1.1 200"
check "referrer from another trusted domain: to its CrossdomainUrl" "$(get -H "Referer: http://app.example.org/x.aspx" "$app/Default.aspx?a=1&b=2")" \
  "^Location: http://sso.example.org/CrossDomain.aspx\?ReturnUrl=http%3a%2f%2fapp.example.test%2fDefault.aspx%3fa%3d1%26b%3d2&ReturnHost=app.example.test"
check "untrusted referrer: to login, enhancedSecurity" "$(get -H "Referer: http://evil.example.net/" "$app/Default.aspx")" \
  "^Location: $sso/Login.aspx\?reason=enhancedSecurity&ReturnUrl=http%3a%2f%2fapp.example.test%3a8081%2fDefault.aspx"
setting 's|<IsForbidden>false</IsForbidden>|<IsForbidden>true</IsForbidden>|'
check "forbidden system: to the tip URL" "$(get "$app/Default.aspx")" "^Location: $sso/Forbidden.html"
check "forbidden system, untrusted referrer, host of no cookie domain: to the tip URL" \
  "$(get -H "Referer: http://evil.example.net/" "http://127.0.0.1:8081/Default.aspx")" "^Location: $sso/Forbidden.html"
setting 's|<IsForbidden>true</IsForbidden>|<IsForbidden>false</IsForbidden>|'

# sign on through the SSO site and come back to the page with its script
login=$(get -L "$app/Default.aspx")
check "the login form carries the challenge and the return URL" "$login" 'name="ReturnUrl" value="http://app.example.test:8081/Default.aspx"'
challenge=$(grep -o 'name="challenge" value="[^"]*"' <<< "$login" | sed 's/.*value="//; s/"$//')
post() { get --data-urlencode "challenge=$challenge" -d "systemCode=$1" --data-urlencode "ReturnUrl=$app/Default.aspx" \
  --data-urlencode "ClientDate=$(date '+%F %T')" --data-urlencode "UserName=$2" --data-urlencode "Password=$3" "${@:4}" "$sso/Login.aspx"; }
check "wrong password: its message" "$(post APP u1 wrong)" "用户名或密码错误"
check "empty field: its message" "$(post APP u1 "")" "请输入用户名和密码"
check "signed in: back to the page" "$(post APP u1 'Passw0rd!' -d RememberMe=on)" "^Location: $app/Default.aspx"
page=$(get "$app/Default.aspx")
check "the page's script: menu without the current system, real name, expiry, SSO host" "$page" \
  'var wd_sso_menuInfo="OA,办公,1,2,http://oa.example.test/;MAIL,邮件,0,4,http://mail.example.test/";var realname="张三";var wd_sso_passwordExpireDays="-1";var ssoSiteHost="sso.example.test";'
check "the remembered visitor fills the form" "$(get "$sso/Login.aspx")" 'name="UserName" value="u1"'
check "SSO logout clears the cookies" "$(get "$sso/Logout.aspx")" "^Set-Cookie: AuthUser_AuthToken=; domain=.example.test; path=/; expires="
# curl keeps a domain cookie that it read from its jar after a Set-Cookie that expires it; a browser drops it
sed -i '/\tAuthUser_\(LoginId\|AuthNum\|AuthToken\|AuthMAC\)\t/d' "$jar"
check "after logout the page sends to login" "$(get "$app/Default.aspx")" "^Location: $sso/Login.aspx"
post OA uoa 'Passw0rd!' > /dev/null
check "a token without this system: to login with its message" "$(get "$app/Default.aspx")" \
  "^Location: $sso/Login.aspx\?.*&message=%e6%82%a8%e6%b2%a1%e6%9c%89%e8%ae%bf%e9%97%ae%e8%af%a5%e7%b3%bb%e7%bb%9f%e7%9a%84%e6%9d%83%e9%99%90"
post APP uquote 'Passw0rd!' > /dev/null
check "a real name with quotes stays a string in the page's script" "$(get "$app/Default.aspx")" 'var realname="张 \\"小三\\"";'

# the handlers
check "business site logout expires every cookie" "$(get "$app/logout.axd")" "^Set-Cookie: AuthUser_AuthMAC=; path=/; expires="
check "forbid call with a bad sign" "$(get "$app/updateIsForbidden.axd?isForbidden=true&sdate=$(date '+%F%%20%T')&sign=x")" "签名错误"
sdate=$(date '+%F %T') key2=$(sed -n 's|.*<Key2>\(.*\)</Key2>.*|\1|p' "$setting")
sign=$(printf '%s' "u1$sdate$key2" | md5sum | cut -d' ' -f1)
check "token cookies for a user, signed with Key2" "$(get "$app/getAuthContents.axd?userID=u1&sdate=${sdate/ /%20}&sign=$sign")" "^AuthUser_AuthNum:.+;AuthUser_AuthToken:.+;AuthUser_AuthMAC:[0-9a-f]{64};AuthUser_LoginId:u1$"
check "no token cookies without a user" "$(get "$app/getAuthContents.axd")" "Content-Length: 0"

# local mode, without the SSO site
setting 's|<LocalModel Enabled="false"|<LocalModel Enabled="true"|'
rm -f "$jar"
check "local mode: to the local login page" "$(get "$app/Default.aspx")" "^Location: /LocalModelPage/html/Login.html\?ReturnUrl=%2fDefault.aspx"
check "the local login page" "$(get "$app/LocalModelPage/html/Login.html")" 'action="../Login.axd"'
check "local login refused" "$(get -d UserName=u1 -d Password=wrong -d ReturnUrl=/Default.aspx "$app/LocalModelPage/Login.axd")" "用户名或密码错误"
check "local login: back to ReturnUrl" "$(get -d UserName=u1 -d 'Password=Passw0rd!' -d ReturnUrl=/Default.aspx "$app/LocalModelPage/Login.axd")" "^Location: /Default.aspx"
check "local mode: the page for the signed-in user" "$(get "$app/Default.aspx")" "您好，u1"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
