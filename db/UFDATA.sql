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
