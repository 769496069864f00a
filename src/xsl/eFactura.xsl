<?xml version="1.0" encoding="utf-8"?>
<!-- Página de una factura UBL 1.0 -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:inv="urn:oasis:names:specification:ubl:schema:xsd:Invoice-1.0"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-1.0"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-1.0"
    exclude-result-prefixes="inv cac cbc">
  <xsl:output method="html" encoding="utf-8"/>

  <xsl:template match="/inv:Invoice">
    <html>
      <head><title>Factura</title></head>
      <body>
        <h2>Factura Nº <xsl:value-of select="inv:ID"/></h2>
        <p>Fecha de expedición: <xsl:value-of select="cbc:IssueDate"/></p>
        <p>Vendedor: <xsl:value-of select="cac:SellerParty/cac:Party/cac:PartyName/cbc:Name"/></p>
        <p>Comprador: <xsl:value-of select="cac:BuyerParty/cac:Party/cac:PartyName/cbc:Name"/></p>
        <table border="1">
          <tr><th>Descripción</th><th>Cantidad</th><th>Importe</th></tr>
          <xsl:for-each select="cac:InvoiceLine">
            <tr><td><xsl:value-of select="cac:Item/cbc:Description"/></td><td><xsl:value-of select="cbc:InvoicedQuantity"/></td><td><xsl:value-of select="cbc:LineExtensionAmount"/></td></tr>
          </xsl:for-each>
        </table>
        <p>Total: <xsl:value-of select="cac:LegalTotal/cbc:TaxInclusiveTotalAmount"/></p>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
