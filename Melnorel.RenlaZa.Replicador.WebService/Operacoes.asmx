<%@ WebService Language="C#" CodeBehind="src/Replicador/WebService/Operacoes.asmx.cs" Class="Melnorel.RenlaZa.Replicador.WebService.Operacoes" %>
