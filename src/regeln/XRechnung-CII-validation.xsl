<?xml version="1.0" encoding="UTF-8"?>
<!-- Eingebaute Mindestregeln: ein Auszug der XRechnung-Regeln (BR-DE) für CII in XSLT 1.0, Ausgabe als SVRL. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/">
    <svrl:schematron-output title="XRechnung CII (Auszug)">
      <xsl:apply-templates select="rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction"/>
    </svrl:schematron-output>
  </xsl:template>
  <xsl:template match="rsm:SupplyChainTradeTransaction">
    <xsl:variable name="means" select="ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans"/>
    <xsl:if test="not($means)">
      <svrl:failed-assert id="BR-DE-1" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']/*[local-name()='ApplicableHeaderTradeSettlement']">
        <svrl:text>Eine Rechnung muss Angaben zu den Zahlungsanweisungen enthalten (BG-16).</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:if test="not(normalize-space(ram:ApplicableHeaderTradeAgreement/ram:BuyerReference))">
      <svrl:failed-assert id="BR-DE-15" flag="fatal" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']/*[local-name()='ApplicableHeaderTradeAgreement']">
        <svrl:text>Die Käuferreferenz (BT-10) muss übermittelt werden.</svrl:text></svrl:failed-assert>
    </xsl:if>
    <xsl:for-each select="$means[ram:TypeCode = '58']/ram:PayeePartyCreditorFinancialAccount/ram:IBANID">
      <xsl:if test="string-length(normalize-space(.)) &lt; 15 or string-length(normalize-space(.)) &gt; 34 or translate(substring(normalize-space(.), 1, 2), 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', '') != ''">
        <svrl:failed-assert id="BR-DE-19" flag="warning" location="/*[local-name()='CrossIndustryInvoice']/*[local-name()='SupplyChainTradeTransaction']/*[local-name()='ApplicableHeaderTradeSettlement']/*[local-name()='SpecifiedTradeSettlementPaymentMeans'][{count(../../preceding-sibling::ram:SpecifiedTradeSettlementPaymentMeans) + 1}]/*[local-name()='PayeePartyCreditorFinancialAccount']/*[local-name()='IBANID']">
          <svrl:text>Die Kennung des Zahlungskontos (BT-84) sollte eine gültige IBAN sein.</svrl:text></svrl:failed-assert>
      </xsl:if>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
