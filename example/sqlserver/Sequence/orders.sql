CREATE FUNCTION dbo.fnOrderTotal(@Amount money, @Tax money)
RETURNS money
AS
BEGIN
    RETURN @Amount + @Tax
END
GO
CREATE VIEW dbo.vwOrderSummary
AS
SELECT o.OrderId, c.Name AS Customer, o.Amount, o.Tax
FROM dbo.tblOrders o
JOIN dbo.tblCustomers c ON c.CustomerId = o.CustomerId
GO
CREATE PROCEDURE dbo.usp_CreateInvoice @OrderId int, @Total money
AS
INSERT INTO dbo.tblInvoices (OrderId, Total) VALUES (@OrderId, @Total)
GO
CREATE PROCEDURE dbo.usp_ProcessOrder @OrderId int
AS
BEGIN
    DECLARE @Total money
    SELECT @Total = dbo.fnOrderTotal(Amount, Tax) FROM dbo.vwOrderSummary WHERE OrderId = @OrderId
    EXEC dbo.usp_CreateInvoice @OrderId, @Total
END
GO
