-- Schema of the SSO management data (PostgreSQL).
CREATE TABLE Users (
    LoginID            varchar(64) PRIMARY KEY,
    UserName           varchar(64) NOT NULL,          -- real name
    Pwd                varchar(64),                   -- SHA-1 of the password, lower-case hex
    UserAccountControl integer NOT NULL DEFAULT 512,  -- 0x2 disabled, 0x10000 password never expires
    PwdLastSet         timestamp,                     -- NULL: must change at next logon
    PwdExpires         timestamp
);
CREATE TABLE AccountPolicy (
    MaxPwdAge integer NOT NULL                        -- days
);
CREATE TABLE PwdRuleException (
    LoginID varchar(64) NOT NULL,
    Type    integer NOT NULL                          -- 1: no password policy
);
CREATE TABLE UserAuthType (
    LoginID    varchar(64) PRIMARY KEY,
    AuthType   integer NOT NULL DEFAULT 0,            -- 1 AD, 2 LDAP, 0 unknown
    InAD       boolean NOT NULL DEFAULT false,
    InLDAP     boolean NOT NULL DEFAULT false,
    RemarkType integer NOT NULL DEFAULT 0,
    Remark     varchar(256),
    UpdateTime timestamp
);
CREATE TABLE ConnectedSystem (
    SystemCode    varchar(32) PRIMARY KEY,
    ShortName     varchar(64) NOT NULL,
    SystemURL     varchar(256),
    OrderIndex    integer NOT NULL DEFAULT 0,
    Display       boolean NOT NULL DEFAULT true,
    DefaultSystem integer NOT NULL DEFAULT 0          -- 1: every user may enter
);
CREATE TABLE AuthInfo (
    UserID     varchar(64) NOT NULL,
    SystemCode varchar(32) NOT NULL REFERENCES ConnectedSystem
);
CREATE TABLE SystemUserBlock (
    UserID     varchar(64) NOT NULL,
    SystemCode varchar(32) NOT NULL
);
