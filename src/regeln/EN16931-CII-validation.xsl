<?xml version="1.0" encoding="UTF-8"?>
<!-- Eingebaute Mindestregeln: ein Auszug der EN-16931-Geschäftsregeln für CII in XSLT 1.0, Ausgabe als SVRL. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/">
    <svrl:schematron-output title="EN 16931 CII (Auszug)">
      <xsl:apply-templates select="rsm:CrossIndustryInvoice"/>
    </svrl:schematron-output>
  </xsl:template>
  <xsl:template match="rsm:CrossIndustryInvoice">
    <xsl:variable name="trade" select="rsm:SupplyChainTradeTransaction"/>
    <xsl:variable name="agreement" select="$trade/ram:ApplicableHeaderTradeAgreement"/>
    <xsl:if test="not(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID)">
      <svrl:failed-assert id="BR-01" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='ExchangedDocumentContext']">
        <svrl:text>Eine Rechnung muss eine Spezifikationskennung haben (BT-24).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(rsm:ExchangedDocument/ram:ID))">
      <svrl:failed-assert id="BR-02" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='ExchangedDocument']">
        <svrl:text>Eine Rechnung muss eine Rechnungsnummer haben (BT-1).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(rsm:ExchangedDocument/ram:IssueDateTime))">
      <svrl:failed-assert id="BR-03" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='ExchangedDocument']">
        <svrl:text>Eine Rechnung muss ein Rechnungsdatum haben (BT-2).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(rsm:ExchangedDocument/ram:TypeCode))">
      <svrl:failed-assert id="BR-04" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='ExchangedDocument']">
        <svrl:text>Eine Rechnung muss einen Code der Rechnungsart haben (BT-3).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space($trade/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode))">
      <svrl:failed-assert id="BR-05" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']">
        <svrl:text>Eine Rechnung muss einen Code der Rechnungswährung haben (BT-5).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space($agreement/ram:SellerTradeParty/ram:Name))">
      <svrl:failed-assert id="BR-06" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']">
        <svrl:text>Eine Rechnung muss den Namen des Verkäufers enthalten (BT-27).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space($agreement/ram:BuyerTradeParty/ram:Name))">
      <svrl:failed-assert id="BR-07" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']">
        <svrl:text>Eine Rechnung muss den Namen des Käufers enthalten (BT-44).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not($agreement/ram:SellerTradeParty/ram:PostalTradeAddress)">
      <svrl:failed-assert id="BR-08" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']">
        <svrl:text>Eine Rechnung muss die Postanschrift des Verkäufers enthalten (BG-5).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not($trade/ram:IncludedSupplyChainTradeLineItem)">
      <svrl:failed-assert id="BR-16" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']">
        <svrl:text>Eine Rechnung muss mindestens eine Rechnungsposition haben (BG-25).</svrl:text></svrl:failed-assert>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
