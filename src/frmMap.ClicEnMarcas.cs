/*
 * Handles clicks on the map markers for orders, sales, collections and their notifications,
 * filling the right-hand detail panel and re-highlighting the clicked point. Each handler marks
 * the event handled, opens the panel when it is collapsed and auto-open is checked, and selects
 * the matching outer and inner tabs. It then finds the row behind the marker in the matching grid,
 * either by the layer's Tag used as an index or by comparing its ToolTip text with a grid column.
 * The found row supplies coordinates for Quitar_Ultima_Marca_Del_Mapa followed by
 * Formatear_Marca_para_el_mapa, and key values for lookups through MisFunciones or, for
 * collections, parameterized commands on the shared con connection. Three small handlers nudge
 * zoom and heading, and LiteralSql quotes the values placed into query text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Maps.MapControl.WPF;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;



namespace MapView___MeldaZa
{
    public partial class frmMap : Window
    {

        /// <summary>
        /// Handles a click on an order marker. The layer's Tag is used as a row index into
        /// dgv_pedidos.Items, so the grid's item order must still match the order used when the Tag
        /// was set. Columns are read by position: 0 and 1 are the client and vendor codes used as
        /// query keys, 2 and 3 the texts shown as client and vendor, 4 the date text, and 5 and 6
        /// the coordinates.
        /// </summary>
        private void pedido_CLICK(object sender, MouseEventArgs e)
        {
            // Any exception here is reported in a message box instead of escaping the event. That
            // includes a sender that is not a MapLayer, a non-numeric Tag, or a Tag past the item
            // count.
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                //que layer es?
                MapLayer c = sender as MapLayer;

                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    // Null sender and args reuse the button handler to expand the panel. It only
                    // runs when the panel is collapsed and the auto-open box is checked.
                    btn_mostrar_der_Click(null, null);
                }
                // The outer tab picks the order section and the inner tab its detail page, so the
                // fields filled below are the ones shown.
                _tabdetalles.SelectedItem = _tabPedido;
                _tabPedidoC.SelectedItem = _subTabPedido;

                //que dato tiene este mapLayer
                string cod = c.ToolTip.ToString();
                //id que pertenece a la fila del databtable. caso contrario no se sabria el codigo a seleccionar
                int id = Convert.ToInt32(c.Tag);

                //Datos internos del pedido
                string codcli = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[0].ToString();
                string codvend = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[1].ToString();
                string fechaori = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[4].ToString();
                det_pedido_cliente.Text = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[2].ToString();
                det_pedido_vendedor.Text = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[3].ToString();
                det_pedido_fecha.Text = fechaori;
                // The total is exenta plus gravada plus IVA minus discount, with each NULL read as
                // 0. For example, 100000 + 50000 + 5000 − 2000 = 153000, cast to numeric and then
                // passed to Ponerpuntos. The order is matched by client, vendor and the first ten
                // characters of the date text, which drops anything after the date, such as a
                // time.
                det_pedido_total.Text = Ponerpuntos(MisFunciones.ConsultarDatoRapido(@"SELECT cast(isnull(TOTALEXENTA, 0) + isnull(TOTALGRAVADA, 0) + isnull(TOTALIVA, 0) - isnull(TOTALDESCUENTO, 0) as numeric) as TOTALEXENTA FROM PRESUPUESTOVENTAS WHERE CODCLIENTE = " + LiteralSql(codcli) + @" AND CODVENDEDOR = " + LiteralSql(codvend) + @" AND FECHAPRESUPUESTO = " + LiteralSql(fechaori.Substring(0, 10)) + @" "));

                // Carga detalle del producto
                string qry2 = @"select right(rtrim(PR.CODIGOBARRA), 5) as CODIGOBARRA, PR.DESPRODUCTO, cast(Pd.PRECIOVENTABRUTO/*NETO*/ as numeric) as PRECIO, cast(Pd.CANTIDAD as numeric) as CANTIDAD, cast((Pd.PRECIOVENTABRUTO/*NETO*/ * Pd.CANTIDAD) as numeric)as SUBTOTAL from PRESUPUESTOVENTAS p join PRESUPUESTOVENTASDETALLE pd on pd.CODPRESUPUESTO = p.CODPRESUPUESTO join PRODUCTOS pr on pr.CODPRODUCTO = pd.CODPRODUCTO WHERE CODCLIENTE = " + LiteralSql(codcli) + @" AND CODVENDEDOR = " + LiteralSql(codvend) + @" AND FECHAPRESUPUESTO = " + LiteralSql(fechaori.Substring(0, 10)) + @" ";
                // Lines come from the order, its detail and the product tables. The barcode shows
                // only its last five characters after trimming, and SUBTOTAL is gross price times
                // quantity, e.g. 12000 × 3 = 36000. A failing query clears the grid rather than
                // leaving the previous order's lines.
                try
                {
                    dgv_detalle_pedido.ItemsSource = MisFunciones.ExtraerTabla(qry2).DefaultView;
                }
                catch (Exception)
                {
                    dgv_detalle_pedido.ItemsSource = null;
                }

                // mover el mapa hasta el pedido
                var lat = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[5];
                // Both coordinates must be non-empty text before the map moves. A DBNull converts
                // to "", so a row without a location still fills the panel but leaves the map
                // where it was.
                if (lat.ToString() != "")
                {
                    var lon = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[6];
                    if (lon.ToString() != "")
                    {
                        //datos internos del Layer
                        cod = (dgv_pedidos.Items[id] as DataRowView).Row.ItemArray[2].ToString().Trim();
                        //datos del mapa
                        Location loc = new Location();
                        loc.Latitude = Convert.ToDouble(lat);
                        loc.Longitude = Convert.ToDouble(lon);
                        //Enfocamos al Mapa en el punto indicado
                        myMap.Center = loc;
                        // Zoom is set straight to 20, and the cursor is then moved to the new
                        // centre. The marker label is the trimmed column 2 text, not the ToolTip
                        // read earlier.
                        myMap.ZoomLevel = 20;

                        //Movemos el CURSOR al centro del mapa
                        MoverCursorAlCentroDelMapa();

                        //LIMPIAMOS LAS ULTIMAS MARCAS
                        Quitar_Ultima_Marca_Del_Mapa();

                        // The last highlight is removed before the new one is drawn, the same
                        // order every handler in this file follows.
                        Formatear_Marca_para_el_mapa("SUPER_PEDIDO", cod, loc, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Concatenating the exception calls its ToString, so the message also carries the
                // exception type and stack trace.
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles a click on an order-notification marker. The ToolTip starts with the
        /// notification code, which is matched against column 0 of dgv_notificaciones_pedidos.
        /// </summary>
        private void notif_pedido_CLICK(object sender, MouseEventArgs e)
        {
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                MapLayer c = sender as MapLayer;
                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    btn_mostrar_der_Click(null, null);
                }
                _tabdetalles.SelectedItem = _tabPedido;
                _tabPedidoC.SelectedItem = _subTabNotificacionPedido;
                try
                {
                    string cod = c.ToolTip.ToString();
                    // Cuts the ToolTip at the first '|' and trims it, e.g. "457 | extra" becomes
                    // "457". Without a '|' the whole text is kept untrimmed, while the grid values
                    // it is compared with are trimmed.
                    for (int i = 0; i <= cod.Length - 1; i++)
                    {
                        if (cod.Substring(i, 1) == "|")
                        {
                            cod = cod.Substring(0, i).Trim();
                            break;
                        }
                    }
                    /* RECORREMOS PARA HALLAR LO EGURENTE: 
                     * CON LA POSICION ENCONTRADA Y 
                     * LA REFERENCIA A LA FILA ACTUAL EN LA GRILLA PARA RECUPERAR LA DATA SELECCIONADA. */
                    for (int h = 0; h <= dgv_notificaciones_pedidos.Items.Count - 1; h++)
                    {
                        // BUSCAMOS LA TABLA actual
                        string res = (dgv_notificaciones_pedidos.Items[h] as DataRowView).Row.ItemArray[0].ToString().Trim();
                        // SI ES IGUAL A LA QUE BUSCAMOS -->
                        if (res == cod)
                        {

                            // The loop has no break, so every row whose code matches repeats the
                            // highlight and the lookups. The last match decides what the panel
                            // shows.
                            Quitar_Ultima_Marca_Del_Mapa();

                            // Deben tener coordenadas obligatoriamente :
                            var lat = (dgv_notificaciones_pedidos.Items[h] as DataRowView).Row.ItemArray[4];
                            var lon = (dgv_notificaciones_pedidos.Items[h] as DataRowView).Row.ItemArray[5];
                            Location loc = new Location();
                            loc.Latitude = Convert.ToDouble(lat);
                            loc.Longitude = Convert.ToDouble(lon);
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_PEDIDO", res, loc, 0);
                            // Each field is a separate single-value query keyed by the
                            // notification code quoted through LiteralSql. The client text is
                            // first name and last name, each trimmed, joined by a space.
                            det_noti_fechaP.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONPRESUPUESTOVENTA WHERE CODNOTIFICACION = " + LiteralSql(res) + " ");
                            det_noti_vendedorP.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESVENDEDOR)) FROM VENDEDOR C JOIN NOTIFICACIONPRESUPUESTOVENTA N ON C.CODVENDEDOR = N.CODVENDEDOR WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");
                            det_noti_clienteP.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONPRESUPUESTOVENTA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");
                            try
                            {
                                // The type list joins TIPONOTIFICACION on the notification's type
                                // code. A failure clears this grid without stopping the fields
                                // already filled.
                                dgv_detalle_notificacionP.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONPRESUPUESTOVENTA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ").DefaultView;
                            }
                            catch (Exception)
                            {
                                dgv_detalle_notificacionP.ItemsSource = null;
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Windows.MessageBox.Show("Exception al depositar datos en el panel del cliente : " + exp, "Error", MessageBoxButton.OK);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles a click on a sale marker. The first dgv_ventas row whose trimmed column 1 equals
        /// the ToolTip supplies the coordinates in columns 6 and 7. Only the tabs and the map
        /// highlight change; no detail fields are filled.
        /// </summary>
        private void venta_CLICK(object sender, MouseEventArgs e)
        {
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                //que layer es?
                MapLayer c = sender as MapLayer;
                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    btn_mostrar_der_Click(null, null);
                }
                _tabdetalles.SelectedItem = _tabVenta;
                _tabVentaC.SelectedItem = _subTabVenta;
                string idv = "";
                try
                {
                    // The ToolTip is compared as is against trimmed column values, so a ToolTip
                    // with surrounding spaces matches no row and the map stays unchanged.
                    for (int i = 0; i <= dgv_ventas.Items.Count - 1; i++)
                    {
                        // BUSCAMOS LA TABLA actual
                        string cod = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[1].ToString().Trim();
                        // SI ES IGUAL A LA QUE BUSCAMOS -->
                        if (cod == c.ToolTip.ToString())
                        {
                            idv = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[0].ToString();
                            var lat = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[6];
                            var lon = (dgv_ventas.Items[i] as DataRowView).Row.ItemArray[7];

                            // The map point is built from columns 6 and 7 of the sale row.
                            Location loc = new Location();
                            loc.Latitude = Convert.ToDouble(lat);
                            loc.Longitude = Convert.ToDouble(lon);

                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_VENTA", cod, loc, 0);
                            // The loop stops at the first match, so later rows with the same code
                            // are ignored.
                            break;

                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Windows.MessageBox.Show("Exception al depositar datos en el panel del cliente : " + exp, "Error", MessageBoxButton.OK);
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles a click on a sale-notification marker. The code is matched on column 0 of
        /// dgv_notificaciones, and the coordinates are read from columns 4 and 5.
        /// </summary>
        private void notif_venta_CLICK(object sender, MouseEventArgs e)
        {
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                MapLayer c = sender as MapLayer;
                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    btn_mostrar_der_Click(null, null);
                }
                _tabdetalles.SelectedItem = _tabVenta;
                _tabVentaC.SelectedItem = _subTabNotificacionVenta;
                try
                {
                    // There is no break, so each matching row repeats the highlight and all four
                    // queries.
                    for (int i = 0; i <= dgv_notificaciones.Items.Count - 1; i++)
                    {
                        // BUSCAMOS LA TABLA actual
                        string res = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim();
                        // SI ES IGUAL A LA QUE BUSCAMOS -->
                        if (res == c.ToolTip.ToString())
                        {
                            // Deben tener coordenadas obligatoriamente :
                            var lat = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[4];
                            var lon = (dgv_notificaciones.Items[i] as DataRowView).Row.ItemArray[5];
                            Location loc = new Location();
                            loc.Latitude = Convert.ToDouble(lat);
                            loc.Longitude = Convert.ToDouble(lon);

                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_VENTA", res, loc, 0);

                            // The collector field is filled from VENDEDOR through the
                            // notification's vendor code.
                            det_noti_fecha.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONVENTA WHERE CODNOTIFICACION = " + LiteralSql(res) + " ");
                            det_noti_cobrador.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESVENDEDOR)) FROM VENDEDOR C JOIN NOTIFICACIONVENTA N ON C.CODVENDEDOR = N.CODVENDEDOR WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");

                            det_noti_cliente.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONVENTA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");
                            // This grid query has no try block of its own. A failure here goes to
                            // the catch below and shows a message box, whereas the other
                            // notification handlers just clear their grid.
                            dgv_detalle_notificacion.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONVENTA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ").DefaultView;
                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Windows.MessageBox.Show("Exception al depositar datos en el panel del cliente : " + exp, "Error", MessageBoxButton.OK);
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Handles a click on a collection marker in four stages. It finds the dgv_cobros row whose
        /// column 6 equals the ToolTip, fills the header labels and highlights the point, lists the
        /// invoices the collection settled, lists how it was paid, and finally shows the difference
        /// as change. The two list stages use parameterized SqlCommands on the shared con
        /// connection, opened if closed and closed after each stage.
        /// </summary>
        private void cobro_CLICK(object sender, MouseEventArgs e)
        {
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                MapLayer c = sender as MapLayer;
                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    btn_mostrar_der_Click(null, null);
                }
                _tabdetalles.SelectedItem = _tabCobro;
                _tabCobroC.SelectedItem = _subTabCobro;
                // cods takes the collection code from column 0 of the matched row. If nothing
                // matches it stays empty, and both queries below run with an empty code.
                string cods = "";
                try
                {
                    for (int i = 0; i <= dgv_cobros.Items.Count - 1; i++)
                    {
                        // BUSCAMOS LA TABLA actual
                        string numfac = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[6].ToString().Trim();
                        // SI ES IGUAL A LA QUE BUSCAMOS -->
                        if (numfac == c.ToolTip.ToString())
                        {
                            cods = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[0].ToString();
                            var cliente = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[3];
                            var fecha = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[4];
                            lbl_clientecobro.Text = cliente.ToString();
                            // lbl_nrocobro also serves as input: its text later becomes
                            // @numcomprobante in the payment query. With no match it keeps the
                            // number from the previously clicked collection.
                            lbl_nrocobro.Text = numfac;
                            lbl_fechacobro.Text = fecha.ToString();
                            lbl_clientecobro.Text = cliente.ToString();

                            var lat = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[7];
                            var lon = (dgv_cobros.Items[i] as DataRowView).Row.ItemArray[8];

                            Location loc = new Location();
                            loc.Latitude = Convert.ToDouble(lat);
                            loc.Longitude = Convert.ToDouble(lon);


                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_COBRO", numfac, loc, 0);
                            break;
                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Windows.MessageBox.Show("Exception al depositar datos en el panel del cliente : " + exp, "Error", MessageBoxButton.OK);
                }

                // totfac sums the invoice amounts as whole numbers. An amount whose text still has
                // decimals after the ",00000" strip fails Convert.ToInt32 and lands in the catch.
                int totfac = 0;
                sp_factura_cobro.Children.Clear();
                SqlCommand comFact = new SqlCommand();
                comFact.CommandType = CommandType.Text;
                comFact.CommandText = "SELECT V.NUMVENTA, F.CODNUMEROCUOTA, F.IMPORTE FROM FACTURAAFECTADA F JOIN VENTAS V ON V.CODVENTA = F.CODVENTA WHERE F.CODCOBRANZA = @codcobranza";
                comFact.Parameters.AddWithValue("@codcobranza", cods);
                comFact.Connection = con;
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                try
                {
                    // HasRows only chooses the branch. The reader is closed before the adapter
                    // runs because a SqlConnection without multiple active result sets cannot
                    // execute another command while a reader is open on it.
                    SqlDataReader dr = comFact.ExecuteReader();
                    DataTable dt = new DataTable();
                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(comFact);
                        // Fill executes the same command again, so when rows exist the invoice
                        // query runs twice.
                        da.Fill(dt);
                        foreach (DataRow row in dt.Rows)
                        {
                            //REESTRUCTURA SP

                            StackPanel sp = new StackPanel();
                            sp.Orientation = Orientation.Horizontal;
                            TextBlock txt1 = new TextBlock();
                            // Each invoice becomes one horizontal row of three fixed-width
                            // columns: sale number, instalment number and amount, with the amount
                            // right-aligned.
                            txt1.Text = row[0].ToString().Trim();
                            txt1.Width = 100;
                            txt1.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.White));
                            TextBlock txt2 = new TextBlock();
                            txt2.Text = row[1].ToString().Trim();
                            txt2.Width = 50;
                            txt2.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.White));
                            TextBlock txt3 = new TextBlock();
                            // Strips a ",00000" suffix before Ponerpuntos formats the amount, e.g.
                            // "150000,00000" becomes "150000".
                            txt3.Text = row[2].ToString().Trim().Replace(",00000", "");
                            //C# PONER PUNTO EN LOS NUMEROS
                            txt3.Text = Ponerpuntos(txt3.Text);
                            txt3.Width = 125;
                            txt3.TextAlignment = TextAlignment.Right;
                            txt3.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.White));

                            sp.Children.Add(txt1);
                            sp.Children.Add(txt2);
                            sp.Children.Add(txt3);

                            sp_factura_cobro.Children.Add(sp);

                            // Dots are removed from the displayed text to recover the integer. For
                            // example, amounts 150000 and 50000 give a totfac of 200000.
                            totfac += Convert.ToInt32(txt3.Text.Replace(".", ""));
                        }
                        lbl_total_factura_cobro.Text = Ponerpuntos(totfac.ToString());
                    }
                    else
                    {
                        // With no invoices the list and total are cleared and a dark red message
                        // line is shown. The empty total is turned into "0" further down.
                        dr.Close();
                        sp_factura_cobro.Children.Clear();
                        lbl_total_factura_cobro.Text = "";
                        //REESTRUCTURA SP

                        StackPanel sp = new StackPanel();
                        sp.Orientation = Orientation.Horizontal;
                        TextBlock txt1 = new TextBlock();
                        txt1.Text = "OCURRIÓ UN ERROR AL CONSULTAR LAS FACTURAS";
                        txt1.TextWrapping = TextWrapping.Wrap;
                        txt1.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.DarkRed));
                        sp.Children.Add(txt1);
                        sp_factura_cobro.Children.Add(sp);
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
                }
                // The connection is closed after this stage even if the query failed, since the
                // catch above does not rethrow.
                con.Close();

                int totform = 0;
                sp_formapago_cobro.Children.Clear();
                SqlCommand comFPago = new SqlCommand();
                comFPago.CommandType = CommandType.Text;
                // Fetches the payment-form codes of this collection, keyed by both the displayed
                // receipt number and the collection code.
                comFPago.CommandText = "SELECT CODFORCOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @numcomprobante AND CODCOBRANZA = @codcobranza ";
                comFPago.Parameters.AddWithValue("@numcomprobante", lbl_nrocobro.Text);
                comFPago.Parameters.AddWithValue("@codcobranza", cods);
                comFPago.Connection = con;
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                try
                {
                    SqlDataReader dr = comFPago.ExecuteReader();
                    DataTable dt = new DataTable();
                    if (dr.HasRows == true)
                    {
                        dr.Close();
                        SqlDataAdapter da = new SqlDataAdapter(comFPago);
                        da.Fill(dt);
                        foreach (DataRow row in dt.Rows)
                        {
                            //REESTRUCTURA SP

                            StackPanel sp = new StackPanel();
                            sp.Orientation = Orientation.Horizontal;
                            TextBlock txt1 = new TextBlock();
                            // @codforcobro is added on the first row and only has its value
                            // replaced on later rows, so the command carries a single parameter
                            // with that name.
                            if (comFPago.Parameters.Contains("@codforcobro"))
                                comFPago.Parameters["@codforcobro"].Value = row[0];
                            else
                                comFPago.Parameters.AddWithValue("@codforcobro", row[0]);
                            // Changing CommandText does not disturb the loop, because dt is
                            // already filled. Each row runs two scalar queries: one for the form's
                            // name and one for its amount.
                            comFPago.CommandText = @"SELECT DESFORCOBRO FROM TIPOFORMACOBRO WHERE CODFORCOBRO = @codforcobro ";
                            txt1.Text = comFPago.ExecuteScalar().ToString().Trim();
                            txt1.Width = 100;
                            txt1.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.White));
                            TextBlock txt3 = new TextBlock();
                            // The amount is looked up by receipt number and form code, not by
                            // collection code. If no row is found, ExecuteScalar returns null, the
                            // ToString call throws, and the catch below reports it.
                            comFPago.CommandText = @"SELECT IMPORTECOBRO FROM COBRANZAS WHERE NUMCOMPROBANTE = @numcomprobante AND CODFORCOBRO = @codforcobro ";
                            txt3.Text = comFPago.ExecuteScalar().ToString().Trim().Replace(",00000", "");
                            txt3.Text = Ponerpuntos(txt3.Text);
                            txt3.Width = 175;
                            txt3.TextAlignment = TextAlignment.Right;
                            txt3.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Colors.White));

                            sp.Children.Add(txt1);
                            sp.Children.Add(txt3);

                            sp_formapago_cobro.Children.Add(sp);

                            // totform sums the payment amounts the same way totfac sums the
                            // invoices.
                            totform += Convert.ToInt32(txt3.Text.Replace(".", ""));
                        }
                        lbl_total_formapago_cobro.Text = Ponerpuntos(totform.ToString());
                    }
                    else
                    {
                        // With no payment rows the list and its total are left empty; the total
                        // becomes "0" below.
                        dr.Close();
                        sp_formapago_cobro.Children.Clear();
                        lbl_total_formapago_cobro.Text = "";
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
                }
                con.Close();



                // visualizar vuelto
                if (lbl_total_formapago_cobro.Text == "") lbl_total_formapago_cobro.Text = "0";
                // Empty totals become "0" so both can be parsed. Change is payments minus
                // invoices, e.g. 200000 − 150000 = 50000, which is then formatted, and a negative
                // value means payments fell short.
                if (lbl_total_factura_cobro.Text == "") lbl_total_factura_cobro.Text = "0";
                lbl_vueltocobro.Text = Ponerpuntos(((Convert.ToInt32(lbl_total_formapago_cobro.Text.Replace(".", "")) - Convert.ToInt32(lbl_total_factura_cobro.Text.Replace(".", "")))).ToString());
                // The "Gs " prefix is added only after the change is computed, because the totals
                // must still parse as numbers until then.
                lbl_total_factura_cobro.Text = "Gs " + lbl_total_factura_cobro.Text;
                lbl_total_formapago_cobro.Text = "Gs " + lbl_total_formapago_cobro.Text;
                lbl_vueltocobro.Text = "Gs " + lbl_vueltocobro.Text;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Handles a click on a collection-notification marker. It matches column 0 of
        /// dgv_notificacionesC, stops at the first match, and reads the collector name from
        /// COBRADOR through the collector code.
        /// </summary>
        private void notif_cobro_CLICK(object sender, MouseEventArgs e)
        {
            try
            {
                // marcamos el evento como "click manejado" para que no se propague al mapa
                e.Handled = true;
                MapLayer c = sender as MapLayer;
                //no visible? => abrene
                if (Panel_der.Visibility == Visibility.Collapsed && chk_der_auto.IsChecked == true)
                {
                    btn_mostrar_der_Click(null, null);
                }
                _tabdetalles.SelectedItem = _tabCobro;
                _tabCobroC.SelectedItem = _subTabNotificacionCobro;
                try
                {
                    for (int i = 0; i <= dgv_notificacionesC.Items.Count - 1; i++)
                    {
                        // BUSCAMOS LA TABLA actual
                        string res = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[0].ToString().Trim();
                        // SI ES IGUAL A LA QUE BUSCAMOS -->
                        if (res == c.ToolTip.ToString())
                        {
                            // Deben tener coordenadas obligatoriamente :
                            var lat = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[4];
                            var lon = (dgv_notificacionesC.Items[i] as DataRowView).Row.ItemArray[5];
                            Location loc = new Location();
                            loc.Latitude = Convert.ToDouble(lat);
                            loc.Longitude = Convert.ToDouble(lon);

                            Quitar_Ultima_Marca_Del_Mapa();
                            Formatear_Marca_para_el_mapa("SUPER_NOTIF_COBRO", res, loc, 0);

                            det_noti_cobro_fecha.Text = MisFunciones.ConsultarDatoRapido("SELECT FECGRA FROM NOTIFICACIONCOBRANZA WHERE CODNOTIFICACION = " + LiteralSql(res) + " ");
                            det_noti_cobro_cobrador.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.DESCOBRADOR)) FROM COBRADOR C JOIN NOTIFICACIONCOBRANZA N ON C.CODCOBRADOR = N.CODCOBRADOR WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");

                            det_noti_cobro_cliente.Text = MisFunciones.ConsultarDatoRapido("SELECT RTRIM(LTRIM(C.NOMBRE)) + ' ' + RTRIM(LTRIM(C.APELLIDO)) FROM CLIENTES C JOIN NOTIFICACIONCOBRANZA N ON C.CODCLIENTE = N.CODCLIENTE WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ");
                            try
                            {
                                dgv_detalle_notificacion_cobro.ItemsSource = MisFunciones.ExtraerTabla("SELECT RTRIM(LTRIM(TN.NUMTIPONOTIFICACION)) as NUMTIPONOTIFICACION, RTRIM(LTRIM(TN.DESTIPONOTIFICACION)) as DESTIPONOTIFICACION FROM TIPONOTIFICACION TN JOIN NOTIFICACIONCOBRANZA N ON TN.CODTIPONOTIFICACION = N.CODTIPONOTIFICACION WHERE N.CODNOTIFICACION = " + LiteralSql(res) + " ").DefaultView;
                            }
                            catch (Exception)
                            {
                                dgv_detalle_notificacion_cobro.ItemsSource = null;
                            }
                            break;
                        }
                    }
                }
                catch (Exception exp)
                {
                    System.Windows.MessageBox.Show("Exception al depositar datos en el panel del cliente : " + exp, "Error", MessageBoxButton.OK);
                }

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Exception al ejecutar consulta del historial de la BD: " + ex, "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Each click raises the zoom level by 0.1, and any exception from setting it is ignored.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ZOOM IN
            try
            {
                myMap.ZoomLevel = myMap.ZoomLevel + 0.1;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each click lowers the zoom level by 0.1, and any exception from setting it is ignored.
        /// </summary>
        private void Image_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // ZOOM OUT
            try
            {
                myMap.ZoomLevel = myMap.ZoomLevel - 0.1;

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each click turns the map heading by one degree, and any exception from setting it is
        /// ignored.
        /// </summary>
        private void Image_MouseLeftButtonDown_2(object sender, MouseButtonEventArgs e)
        {
            // RotateDer
            try
            {
                myMap.Heading = myMap.Heading + 1;

            }
            catch (Exception)
            {
            }
        }

        // Literal de texto T-SQL con las comillas simples duplicadas
        private static string LiteralSql(string valor)
        {
            // Wraps the value in single quotes and doubles any quote inside it, e.g. it's becomes
            // 'it''s', so the text stays one T-SQL string literal. A null value is treated as
            // empty text.
            return "'" + (valor ?? "").Replace("'", "''") + "'";
        }

    }
}
