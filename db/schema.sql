-- The CMS database: every table, column and function that CMSWinService's SQL uses.
-- Load it with: mysql cms < db/schema.sql

CREATE TABLE system_device_tree (
  MAC VARCHAR(32) NOT NULL PRIMARY KEY,
  IP VARCHAR(15) NOT NULL DEFAULT '',
  NetSeg VARCHAR(15) NOT NULL DEFAULT '',
  ID VARCHAR(8) NOT NULL DEFAULT '',
  SubID VARCHAR(4) NOT NULL DEFAULT '',
  Code VARCHAR(4) NOT NULL DEFAULT '',
  SubCode VARCHAR(4) NOT NULL DEFAULT '',
  NickName VARCHAR(100) NOT NULL DEFAULT '',
  BuildingIdent INT NOT NULL DEFAULT -2,
  NewID VARCHAR(8) NOT NULL DEFAULT '',
  NewSubID VARCHAR(4) NOT NULL DEFAULT '',
  NewBuildingIdent INT NOT NULL DEFAULT -2,
  Online TINYINT NOT NULL DEFAULT 0,
  3rdDevice TINYINT NOT NULL DEFAULT 0,
  CameraList VARCHAR(1000) NOT NULL DEFAULT '',
  ContactList MEDIUMTEXT,
  ReportGroup VARCHAR(10) NOT NULL DEFAULT '',
  IpTableNote VARCHAR(255) NOT NULL DEFAULT '',
  AreaLabel VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE system_device_main (
  Code VARCHAR(4) NOT NULL,
  SubCode VARCHAR(4) NOT NULL,
  PRIMARY KEY (Code, SubCode)
);

CREATE TABLE system_device_online (
  IP VARCHAR(15) NOT NULL PRIMARY KEY,
  OnlineDateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Ident is the building node that the device with DeviceID belongs to; list holds the ID
-- parts below it, comma separated, -1 for a part left open.
CREATE TABLE system_device_belong_check (
  Ident INT NOT NULL,
  DeviceID VARCHAR(8) NOT NULL,
  list VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE system_device_alarm_log (
  Ident INT AUTO_INCREMENT PRIMARY KEY,
  MAC VARCHAR(32) NOT NULL,
  ID VARCHAR(8) NOT NULL,
  AlarmNo INT NOT NULL,
  AlarmDateTime DATETIME NOT NULL
);

CREATE TABLE system_building_tree (
  Ident INT AUTO_INCREMENT PRIMARY KEY,
  ParentIdent INT NULL,
  AreaLabel VARCHAR(100) NOT NULL DEFAULT ''
);

CREATE TABLE system_elevator (
  MAC VARCHAR(32) NOT NULL,
  BuildingIdent INT NOT NULL
);

CREATE TABLE system_id_rule (
  Level INT NOT NULL PRIMARY KEY,
  Format VARCHAR(8) NOT NULL,
  Text VARCHAR(50) NOT NULL DEFAULT '',
  Suffix VARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE system_setting (
  Name VARCHAR(50) NOT NULL PRIMARY KEY,
  Value VARCHAR(1000) NOT NULL DEFAULT ''
);

CREATE TABLE system_user (
  Id VARCHAR(50) NOT NULL PRIMARY KEY,
  Password VARCHAR(100) NOT NULL,
  Status INT NOT NULL DEFAULT 1
);

CREATE TABLE system_debug_log (
  Ident INT AUTO_INCREMENT PRIMARY KEY,
  LogTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  LogInfo TEXT
);

CREATE TABLE card_setting (
  Name VARCHAR(50) NOT NULL PRIMARY KEY,
  Value VARCHAR(100) NOT NULL
);

CREATE TABLE message_marquee (
  Ident INT AUTO_INCREMENT PRIMARY KEY,
  MsgText VARCHAR(1000) NOT NULL,
  BeginDateTime DATETIME NOT NULL,
  EndDateTime DATETIME NOT NULL
);

-- ID is the target: a whole device ID, or its start followed by # marks.
CREATE TABLE message_marquee_receiver (
  MQIdent INT NOT NULL,
  ID VARCHAR(8) NOT NULL
);

CREATE TABLE ehome_gateway (
  HouseID VARCHAR(8) NOT NULL,
  GatewayType INT NOT NULL,
  IP VARCHAR(15) NOT NULL DEFAULT '',
  SNID VARCHAR(8) NOT NULL DEFAULT ''
);

-- DeviceID is the device's short address and end point, as 4660_11.
CREATE TABLE ehome_device (
  DeviceID VARCHAR(20) NOT NULL PRIMARY KEY,
  HouseID VARCHAR(8) NOT NULL,
  DeviceType INT NOT NULL,
  Name VARCHAR(100) NOT NULL DEFAULT '',
  CurrentStatus1 INT NOT NULL DEFAULT 0,
  CurrentStatus2 INT NOT NULL DEFAULT 0,
  Online TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE ehome_scene (
  Ident INT AUTO_INCREMENT PRIMARY KEY,
  HouseID VARCHAR(8) NOT NULL,
  Name VARCHAR(100) NOT NULL,
  Sort INT NOT NULL DEFAULT 0
);

CREATE TABLE ehome_scene_device (
  SceneIdent INT NOT NULL,
  DeviceId VARCHAR(20) NOT NULL,
  DeviceType INT NOT NULL,
  SettingStatus1 INT NOT NULL DEFAULT 0,
  SettingStatus2 INT NOT NULL DEFAULT 0,
  Online TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE mobile_list (
  DeviceId VARCHAR(100) NOT NULL PRIMARY KEY,
  GCM VARCHAR(500) NOT NULL,
  UserId VARCHAR(8) NOT NULL
);

-- The building node and its ancestors, nearest first, as a comma list: 7,3,1.
DELIMITER //
CREATE FUNCTION GetAncestryIdent(startIdent INT) RETURNS VARCHAR(1000) READS SQL DATA
BEGIN
  DECLARE result VARCHAR(1000) DEFAULT startIdent;
  DECLARE parent INT DEFAULT (SELECT ParentIdent FROM system_building_tree WHERE Ident = startIdent);
  WHILE parent IS NOT NULL DO
    SET result = CONCAT(result, ',', parent);
    SET parent = (SELECT ParentIdent FROM system_building_tree WHERE Ident = parent);
  END WHILE;
  RETURN result;
END //
DELIMITER ;
