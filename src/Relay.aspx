<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Relay.aspx.cs" Inherits="Alvoria.Scorm.Proxy.Relay" %>
