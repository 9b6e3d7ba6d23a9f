<%@ Application Inherits="BrivoTra.Episerver.AdaptiveImages.Cumulus.Site.Global" Language="C#" %>
