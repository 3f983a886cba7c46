CREATE TABLE dbo.tblCustomers (CustomerId int PRIMARY KEY, Name nvarchar(100) NOT NULL)
GO
CREATE TABLE dbo.tblOrders (OrderId int PRIMARY KEY, CustomerId int NOT NULL, Amount money NOT NULL, Tax money NOT NULL)
GO
CREATE TABLE dbo.tblInvoices (InvoiceId int IDENTITY PRIMARY KEY, OrderId int NOT NULL, Total money NOT NULL)
GO
