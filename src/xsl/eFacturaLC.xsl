<?xml version="1.0" encoding="utf-8"?>
<!-- Las facturas UBL firmadas por Logic Control se muestran como las demás -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="eFactura.xsl"/>
</xsl:stylesheet>
