-- 账套库（UFDATA_xxx_yyyy 等其他全部数据库）的表结构（SQL 替身首次用到某库时执行本文件）。
-- 写法：T-SQL 的 CREATE TABLE 子集，语句之间用 ; 或单独一行的 GO 分隔。各部分在此追加自己的表。

-- 004/013：单据卡片元数据与 013 认得的单据（17 销售订单、88 采购订单、24 到货通知、0303 发货通知、01 发货单）：
-- 主键、单号、审核、往来单位、日期，以及协同用的 cGCRouteCode、GCSourceId、GCUpId
CREATE TABLE vouchers (
  CardNumber NVARCHAR(30) PRIMARY KEY, ccardname NVARCHAR(60), BTQName NVARCHAR(60), BWQName NVARCHAR(60),
  ReceiptNOFieldName NVARCHAR(60), VchTblPrimarykeyNames NVARCHAR(60), cDefWhere NVARCHAR(255)
);
INSERT INTO vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) VALUES ('17',N'销售订单','SaleOrder','SaleOrderDetail','ccode','id');
INSERT INTO vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) VALUES ('88',N'采购订单','PurchaseOrder','PurchaseOrderDetail','ccode','poid');
INSERT INTO vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) VALUES ('24',N'到货通知','ArrivalNotice','ArrivalNoticeDetail','ccode','id');
INSERT INTO vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) VALUES ('0303',N'发货通知','DeliveryNotice','DeliveryNoticeDetail','ccode','id');
INSERT INTO vouchers (CardNumber,ccardname,BTQName,BWQName,ReceiptNOFieldName,VchTblPrimarykeyNames) VALUES ('01',N'发货单','Dispatch','DispatchDetail','ccode','id');
CREATE TABLE SaleOrder (id INT PRIMARY KEY, ccode NVARCHAR(30), ddate DATETIME, ccuscode NVARCHAR(20), dverifydate DATETIME, cGCRouteCode NVARCHAR(30));
CREATE TABLE SaleOrderDetail (autoid INT PRIMARY KEY, id INT, cinvcode NVARCHAR(30), iquantity FLOAT, GCSourceId INT, GCUpId INT);
CREATE TABLE PurchaseOrder (poid INT PRIMARY KEY, ccode NVARCHAR(30), dpodate DATETIME, cvencode NVARCHAR(20), cauditdate DATETIME, cGCRouteCode NVARCHAR(30));
CREATE TABLE PurchaseOrderDetail (id INT PRIMARY KEY, poid INT, cinvcode NVARCHAR(30), iquantity FLOAT, GCSourceId INT, GCUpId INT);
CREATE TABLE ArrivalNotice (id INT PRIMARY KEY, ccode NVARCHAR(30), ddate DATETIME, cvencode NVARCHAR(20), dveridate DATETIME, cGCRouteCode NVARCHAR(30));
CREATE TABLE ArrivalNoticeDetail (autoid INT PRIMARY KEY, id INT, irowno INT, cinvcode NVARCHAR(30), iquantity FLOAT, GCSourceId INT, GCUpId INT);
CREATE TABLE DeliveryNotice (id INT PRIMARY KEY, ccode NVARCHAR(30), ddate DATETIME, ccuscode NVARCHAR(20), dveridate DATETIME, cGCRouteCode NVARCHAR(30));
CREATE TABLE DeliveryNoticeDetail (autoid INT PRIMARY KEY, id INT, cinvcode NVARCHAR(30), iquantity FLOAT, GCSourceId INT, GCUpId INT);
CREATE TABLE Dispatch (id INT PRIMARY KEY, ccode NVARCHAR(30), ddate DATETIME, ccuscode NVARCHAR(20), cAuditDate DATETIME, cGCRouteCode NVARCHAR(30));
CREATE TABLE DispatchDetail (autoid INT PRIMARY KEY, id INT, cinvcode NVARCHAR(30), iquantity FLOAT, GCSourceId INT, GCUpId INT);

-- 011：集团登记（实体 U870_0014_E001，一行一个登记的账套）与往来单位映射（客户 U870_0015、供应商 U870_0016，表头与子表）
CREATE TABLE GC_AccountRegister (
  U870_0014_E001_PK NVARCHAR(50) PRIMARY KEY, gcCode NVARCHAR(30), gcName NVARCHAR(255), appServer NVARCHAR(100),
  nDatasource NVARCHAR(100), account NVARCHAR(30), accountName NVARCHAR(255), dataServer NVARCHAR(100),
  defaultOperator NVARCHAR(20), defaultOperatorName NVARCHAR(40), bUsed BIT DEFAULT 0, bMainAccount BIT DEFAULT 0
);
CREATE TABLE GC_AccountCustomer (U870_0015_E001_PK NVARCHAR(50) PRIMARY KEY, gcStart NVARCHAR(30));
CREATE TABLE GC_AccountCustomerSub (U870_0015_E002_PK NVARCHAR(50), U870_0015_E001_PK NVARCHAR(50), gcStartCusCode NVARCHAR(20), gcReceive NVARCHAR(30), gcReceiveVendor NVARCHAR(20));
CREATE TABLE GC_AccountVendor (U870_0016_E001_PK NVARCHAR(50) PRIMARY KEY, gcStart NVARCHAR(30));
CREATE TABLE GC_AccountVendorSub (U870_0016_E002_PK NVARCHAR(50), U870_0016_E001_PK NVARCHAR(50), vendorStart NVARCHAR(20), gcReceive NVARCHAR(30), customerReceive NVARCHAR(20));

-- 007：各组织上传的业务数据（cOrgCode 为组织的账套号）、资金日报、账套信息（组织登记 GC_AccountRegister 见上）
CREATE TABLE Org_StocksAmount (cInvCode NVARCHAR(60), iAtty FLOAT);
CREATE TABLE Org_SO_SOdata (cOrgCode NVARCHAR(30), csocode NVARCHAR(30), cInvCode NVARCHAR(60), cInvName NVARCHAR(255), cCusName NVARCHAR(255), iSum FLOAT, fdtmDate DATETIME);
CREATE TABLE Org_PO_PoData (cOrgCode NVARCHAR(30), cPOID NVARCHAR(30), iSum FLOAT, fdtmDate DATETIME);
CREATE TABLE Org_DispatchListData (cOrgCode NVARCHAR(30), iSum FLOAT, fdtmDate DATETIME);
CREATE TABLE Org_SaleBillVouchData (cOrgCode NVARCHAR(30), iSum FLOAT, fdtmDate DATETIME);
CREATE TABLE Org_DailyCapital (cOrgCode NVARCHAR(30), iYear INT, fdtmDate DATETIME, ccode NVARCHAR(40), ccode_name NVARCHAR(255), mb_f FLOAT, md FLOAT, mc FLOAT, me_f FLOAT);
CREATE TABLE AccInformation (cName NVARCHAR(60), cValue NVARCHAR(255));

-- 012：档案协同设置（哪些档案表参与协同）与协同的档案表；相关行以主档案的编码字段关联
CREATE TABLE GC_ArchivesCooperate (cTableName NVARCHAR(60) PRIMARY KEY, cCNTableName NVARCHAR(60), bCooperate BIT DEFAULT 0);
CREATE TABLE Department (cDepCode NVARCHAR(20) PRIMARY KEY, cDepName NVARCHAR(60));
CREATE TABLE hr_ct000 (cCode NVARCHAR(20) PRIMARY KEY, cName NVARCHAR(60));
CREATE TABLE fitem (cItem_Class NVARCHAR(20) PRIMARY KEY, cItem_Name NVARCHAR(60));
CREATE TABLE tradeclass (cTCCode NVARCHAR(20) PRIMARY KEY, cTCName NVARCHAR(60));
CREATE TABLE foreigncurrency (cExch_Code NVARCHAR(20) PRIMARY KEY, cExch_Name NVARCHAR(60));
CREATE TABLE customerrank (cCRCode NVARCHAR(20) PRIMARY KEY, cCRName NVARCHAR(60));
CREATE TABLE Inventory (cInvCode NVARCHAR(60) PRIMARY KEY, cInvName NVARCHAR(255), iInvRCost FLOAT, dSDate DATETIME, bSale BIT);
CREATE TABLE Inventory_Pic (cInvCode NVARCHAR(60), iNo INT, Picture VARBINARY(MAX));
CREATE TABLE Customer (cCusCode NVARCHAR(20) PRIMARY KEY, cCusName NVARCHAR(255), dCusDevDate DATETIME);
CREATE TABLE Customer_Pic (cCusCode NVARCHAR(20), iNo INT, Picture VARBINARY(MAX));
CREATE TABLE SA_InvUPrice (cInvCode NVARCHAR(60), dStartDate DATETIME, iInvNowCost FLOAT);
CREATE TABLE hr_hi_person (cPsn_Num NVARCHAR(20) PRIMARY KEY, cPsn_Name NVARCHAR(60), cDept_num NVARCHAR(20), dBirthDate DATETIME);
CREATE TABLE hr_hi_personpic (cPsn_Num NVARCHAR(20), Picture VARBINARY(MAX));
CREATE TABLE hr_hi_jobinfo (cPsn_Num NVARCHAR(20), cJobCode NVARCHAR(20), dBeginDate DATETIME);
CREATE TABLE HR_HI_BankAccount (cPsn_Num NVARCHAR(20), cBank NVARCHAR(60), cAccount NVARCHAR(60));
CREATE TABLE HR_TM_PersonDutyClass (cPsn_Num NVARCHAR(20), cDutyClass NVARCHAR(20), dBeginDate DATETIME);
CREATE TABLE Person (cPsn_Num NVARCHAR(20), cPersonName NVARCHAR(60), cDepCode NVARCHAR(20));
CREATE TABLE UserHrPersonContro (cPsn_Num NVARCHAR(20), cUser_Id NVARCHAR(20));
