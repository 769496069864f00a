<?xml version="1.0" encoding="utf-8"?>
<!-- Página de una factura Facturae: el raíz es fe:Facturae y sus hijos no llevan espacio de nombres -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8"/>

  <xsl:template match="/*">
    <html>
      <head><title>Factura</title></head>
      <body>
        <xsl:for-each select="Invoices/Invoice">
          <h2>Factura Nº <xsl:value-of select="InvoiceHeader/InvoiceSeriesCode"/><xsl:value-of select="InvoiceHeader/InvoiceNumber"/></h2>
          <p>Fecha de expedición: <xsl:value-of select="InvoiceIssueData/IssueDate"/></p>
          <p>Vendedor: <xsl:apply-templates select="../../Parties/SellerParty"/></p>
          <p>Comprador: <xsl:apply-templates select="../../Parties/BuyerParty"/></p>
          <table border="1">
            <tr><th>Descripción</th><th>Cantidad</th><th>Importe</th></tr>
            <xsl:for-each select="Items/InvoiceLine">
              <tr><td><xsl:value-of select="ItemDescription"/></td><td><xsl:value-of select="Quantity"/></td><td><xsl:value-of select="TotalCost"/></td></tr>
            </xsl:for-each>
          </table>
          <p>Total: <xsl:value-of select="InvoiceTotals/InvoiceTotal"/></p>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="SellerParty|BuyerParty">
    <xsl:value-of select="LegalEntity/CorporateName|Individual/Name"/> (<xsl:value-of select="TaxIdentification/TaxIdentificationNumber"/>)
  </xsl:template>
</xsl:stylesheet>
