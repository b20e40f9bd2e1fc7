-- Sample data for the example sites and the tests. Pwd is the SHA-1 of Passw0rd!, in lower-case hex.
INSERT INTO AccountPolicy VALUES (42);
INSERT INTO ConnectedSystem (SystemCode, ShortName, SystemURL, OrderIndex, Display, DefaultSystem) VALUES
  ('APP', '业务系统', 'http://app.example.test:8081/', 1, true, 0),
  ('OA', '办公', 'http://oa.example.test/', 2, true, 1),
  ('HR', '人事', 'http://hr.example.test/', 3, true, 0),
  ('MAIL', '邮件', 'http://mail.example.test/', 4, false, 0);
INSERT INTO Users (LoginID, UserName, Pwd, UserAccountControl, PwdLastSet) VALUES
  ('u1', '张三', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, now() - interval '10 days'),
  ('unever', '永不过期', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 66048, now() - interval '400 days'),
  ('udisabled', '禁用', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 514, now() - interval '10 days'),
  ('umustchange', '须改密码', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, NULL),
  ('uexpired', '已过期', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, now() - interval '100 days'),
  ('uwarn', '将过期', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, now() - interval '40 days'),
  ('uoa', '只有办公', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, now() - interval '10 days'),
  ('uquote', '张 "小三"', 'f4a69973e7b0bf9d160f9f60e3c3acd2494beb0d', 512, now() - interval '10 days'),
  -- users of the directory stand-in (stubs/ldap/users.ldif): their passwords are checked there
  ('aduser', 'AD 用户', NULL, 512, now()),
  ('ldapuser', 'LDAP 迁移', NULL, 512, now());
INSERT INTO AuthInfo VALUES ('u1', 'APP'), ('u1', 'HR'), ('u1', 'MAIL'), ('unever', 'APP'), ('uwarn', 'APP'),
  ('uquote', 'APP'), ('aduser', 'APP'), ('ldapuser', 'APP');
INSERT INTO SystemUserBlock VALUES ('u1', 'HR');
INSERT INTO UserAuthType (LoginID, AuthType, InAD, InLDAP) VALUES ('aduser', 1, true, false), ('ldapuser', 2, false, true),
  ('ldaponly', 0, false, false);
