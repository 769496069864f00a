<?xml version="1.0" encoding="utf-8"?>
<!-- Las versiones 3.0, 3.1 y 3.2 de Facturae comparten los elementos que muestra la página -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="FacturaeAEAT32.xsl"/>
</xsl:stylesheet>
