CREATE TABLE dbo.tblSales (SaleId int PRIMARY KEY, Region nvarchar(50) NOT NULL, Amount money NOT NULL)
GO
CREATE PROCEDURE dbo.usp_GetSalesReport
AS
SELECT Region, SUM(Amount) AS Total FROM dbo.tblSales GROUP BY Region
GO
