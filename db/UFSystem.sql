-- UFSystem 系统库的表结构（SQL 替身首次用到 UFSystem 库时执行本文件）。
-- 写法：T-SQL 的 CREATE TABLE 子集，语句之间用 ; 或单独一行的 GO 分隔。各部分在此追加自己的表。

-- 004/013：协同任务（autoid 供 output Inserted.autoid）、任务操作日志、协同路线与路线节点
CREATE TABLE GC_SynergismTaskLog (
  autoid BIGINT IDENTITY(1,1) PRIMARY KEY,
  bMainTask BIT, bGCTask BIT, fatherId BIGINT, cSourceId BIGINT, cVoucherId BIGINT,
  cVoucherType NVARCHAR(30), cVoucherNo NVARCHAR(60), cDatabaseName NVARCHAR(60), cLineNo NVARCHAR(30),
  cAccId NVARCHAR(60), cPk NVARCHAR(60), dInputTime DATETIME, dMakeTime DATETIME, cErrorDesc NVARCHAR(4000),
  iErrorCounts INT, iGride INT, cStatus NVARCHAR(10), bAutoAudit BIT, cMem NVARCHAR(255)
);
CREATE TABLE GC_OperationLogs (
  autoid BIGINT IDENTITY(1,1) PRIMARY KEY, taskid BIGINT, operation NVARCHAR(60), message NVARCHAR(4000),
  logtime DATETIME DEFAULT GETDATE()
);
CREATE TABLE GC_Route (cCode NVARCHAR(30) PRIMARY KEY, cName NVARCHAR(60), bEnable BIT);
CREATE TABLE GC_Routedetail (
  iAutoId INT IDENTITY(1,1) PRIMARY KEY, cRouteCode NVARCHAR(30), cCardNum NVARCHAR(30), cSourceCardNum NVARCHAR(30),
  bOtherUnit BIT, cBillStatus NVARCHAR(30)
);

-- 011：账套、账套的子系统启用（cSub_Id='gc' 且 iYear=9999 为集团管控）、年度库、用户、集团主账套（每个数据源一行）
CREATE TABLE UA_Account (cAcc_Id NVARCHAR(3) PRIMARY KEY, cAcc_Name NVARCHAR(120), iSysID INT);
CREATE TABLE UA_Account_sub (cAcc_Id NVARCHAR(3), iYear INT, cSub_Id NVARCHAR(2), dSubSysUsed DATETIME);
CREATE TABLE UA_AccountDatabase (cAcc_Id NVARCHAR(3), cDatabase NVARCHAR(128), iBeginYear INT, iEndYear INT);
CREATE TABLE UA_User (cUser_Id NVARCHAR(20) PRIMARY KEY, cUser_Name NVARCHAR(40), cDept NVARCHAR(60), iAdmin INT DEFAULT 0, nState INT);
CREATE TABLE GC_MainAccount (nAppServer NVARCHAR(100), nDataSource NVARCHAR(100), nAccount NVARCHAR(3), iSysID INT);

-- 005：上传提醒的客户信息（只用到服务号）
CREATE TABLE OMI_Customer (chrServiceId NVARCHAR(100) NULL);

-- 012：档案协同任务（来源账套的一条档案行到目标账套；cOperativeType 1 新增、2 修改、3 删除；cStatus 同 013 的数值）
CREATE TABLE GC_ArchivesTaskLog (
  autoId BIGINT IDENTITY(1,1) PRIMARY KEY, cPk NVARCHAR(60), cTargetPk NVARCHAR(60), cDatabaseName NVARCHAR(60),
  cTargetDatabaseName NVARCHAR(60), cTargetAccId NVARCHAR(60), cTableName NVARCHAR(60), cCodeID NVARCHAR(60),
  cIDFieldName NVARCHAR(60), cOperativeType NVARCHAR(2), dLandDate DATETIME, cStatus NVARCHAR(10) DEFAULT '0',
  iErrorCounts INT DEFAULT 0, cErrorDesc NVARCHAR(4000), dInputTime DATETIME DEFAULT GETDATE(), dMakeTime DATETIME
);
